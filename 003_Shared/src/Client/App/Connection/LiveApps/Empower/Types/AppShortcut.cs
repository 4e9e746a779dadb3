/*
 * Converts stored client apps into flat AppShortcut records for the Empower view. FromClientApps
 * walks a dictionary of app lists keyed by string and adds one converted list per key to a new
 * AppShortcutStore. FromClientApp projects each StoredClientApp into a shortcut, reading display
 * fields from the app and its Data block and the connected flag from the stored wrapper.
 */
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Tokens;
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace Shared.Client.App.Connection.LiveApps.Empower.Types
{
    public struct AppShortcut
    {
        public string Id;

        public string Name;

        /// <summary>
        /// Nullable, but FromClientApp never leaves it null: a missing source type becomes the enum
        /// value 0.
        /// </summary>
        public AppShortcutType? Type;

        public string GroupName;

        public string EntitlementName;

        public string SiteName;

        public string Description;

        public string[] BlockedDescription;

        public string Uri;

        public string SiteMagicIpv4;

        public string SiteMagicIpv6;

        public string EntitlementId;

        public int IconColor;

        /// <summary>
        /// Negation of the source app's IsBlocked() result.
        /// </summary>
        public bool IsAvailable;

        public bool IsConnected;

        public RemoteConnectionInfo RemoteConnection;

        public List<ClientAppRemedy> Remedies;

        /// <summary>
        /// Returns a new store on every call, and the input dictionary is only read. An empty
        /// dictionary gives an empty store.
        /// </summary>
        public static AppShortcutStore FromClientApps(ConcurrentDictionary<string, IEnumerable<StoredClientApp>> sourceClientAppsEnumerable)
        {
            AppShortcutStore ret = new AppShortcutStore();
            foreach (KeyValuePair<string, IEnumerable<StoredClientApp>> item in sourceClientAppsEnumerable)
            {
                ret.Add(item.Key, FromClientApp(item.Value));
            }

            return ret;
        }

        private static List<AppShortcut> FromClientApp(IEnumerable<StoredClientApp> storedClientApp)
        {
            // ToList runs the projection once, here, so later changes to the source sequence do
            // not alter the returned list. RemoteConnection and Remedies still share references
            // with the source app.
            return storedClientApp.Select(app => new AppShortcut()
                {
                    Id = app.ClientApp.Id,
                    Name = app.ClientApp.DisplayName,
                    Type = app.ClientApp.Type ?? 0,
                    EntitlementName = app.ClientApp.EntitlementName,
                    Description = app.ClientApp.Data.Description,
                    GroupName = app.ClientApp.Data.GroupName,
                    BlockedDescription = app.ClientApp.BlockedDescription,
                    SiteName = app.ClientApp.SiteName,
                    Uri = app.ClientApp.Data.Uri,
                    IconColor = app.ClientApp.Data.Color,
                    IsAvailable = !app.ClientApp.IsBlocked(),
                    IsConnected = app.Connected,
                    RemoteConnection = app.ClientApp.RemoteConnection,
                    SiteMagicIpv4 = app.ClientApp.SiteMagicIpv4,
                    SiteMagicIpv6 = app.ClientApp.SiteMagicIpv6,
                    EntitlementId = app.ClientApp.EntitlementId,
                    Remedies = app.ClientApp.Remedies
                })
                .ToList();
        }
    }
}
