/*
 * Turns server contracts into client app models and shortcut stores. ParseSiteApps builds one
 * ClientApp per app data entry of each app in a site's contract, after checking its status, URI
 * and brokered protocol. ParseEntitlementApps builds one shortcut list per site from plain and
 * brokered entitlements. Both build IDs with ParseAppId and keep only the first item for each ID.
 * Brokered items are dropped on Android and iOS, where BrokeredSupported is false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Shared.Client.App.Connection.LiveApps.Empower.Types;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Components.ClientApps
{
    public static class ClientAppParser
    {
        private static bool BrokeredSupported => !System.OperatingSystem.IsAndroid() && !System.OperatingSystem.IsIOS();

        /// <summary>
        /// A null contract gives an empty list. An app whose data throws InvalidDataException, for
        /// example on an invalid URL, is logged and skipped, and the remaining apps are still
        /// parsed.
        /// </summary>
        public static List<ClientApp> ParseSiteApps(string siteName, AppsContract? appsContract)
        {
            var apps = new List<ClientApp>();
            foreach (var (entitlementId, contract) in appsContract?.Apps ?? [])
            {
                try
                {
                    var entitlementApp = contract;
                    // The status is parsed case-insensitively. An unknown status does not skip the
                    // app; it falls back to Available.
                    if (!Enum.TryParse(entitlementApp.Status, true, out ClientAppStatus status))
                    {
                        Log.Warn($"Could not parse incoming app status '{entitlementApp.Status}'");
                        status = ClientAppStatus.Available;
                    }

                    // Each remedy is converted by ParseAppRemedyContract; a null remedy list
                    // becomes empty.
                    List<ClientAppRemedy>? remedies = entitlementApp.Remedies?.Select(ParseAppRemedyContract).ToList() ?? [];

                    if (contract.Brokered != null && !BrokeredSupported)
                    {
                        Log.Info($"Skipping brokered App '{contract.DisplayName}': unsupported on this platform");
                        continue;
                    }

                    // ParseBrokered gives a null type only for an unknown protocol, and that case
                    // is skipped below. An invalid host or port keeps the type but gives null
                    // connection info, so such an app is kept without a remote connection.
                    var (remoteConnectionInfo, shortcutType) = ParseBrokered(contract.Brokered);
                    var isBrokered = contract.Brokered != null;
                    if (isBrokered && shortcutType == null)
                    {
                        Log.Warn($"Skipping brokered App '{contract.DisplayName}': unparseable protocol");
                        continue;
                    }

                    // A non-empty AppDatas list takes precedence over the single AppData. If
                    // neither is present, this entitlement adds no apps.
                    var appDatas = new List<AppDataContract>();
                    if (contract.AppDatas is { Count: > 0 })
                    {
                        appDatas = contract.AppDatas;
                    }
                    else if (contract.AppData != null)
                    {
                        appDatas.Add(contract.AppData);
                    }

                    appDatas.ForEach(appDataContract =>
                    {
                        // For entitlement "e1", a data entry named "web" gives ID "e1-web" and
                        // name "web". An unnamed entry gives ID "e1" and takes the contract's
                        // DisplayName.
                        var appId = ParseAppId(appDataContract.Name, entitlementId);
                        var name = ParseAppName(appDataContract.Name, contract.DisplayName);
                        // If a later entry throws while parsing, the entries already added for the
                        // same contract stay in the list.
                        apps.Add(new ClientApp(appId, entitlementId, siteName, name ?? "", status, ParseAppDataContract(appDataContract, isBrokered), remedies, shortcutType,
                            remoteConnectionInfo, contract.Brokered?.SiteMagicIpv4, contract.Brokered?.SiteMagicIpv6,
                            contract.Brokered?.EntitlementId));
                    });

                    // Remove duplicates
                    apps = apps.GroupBy(app => app.Id).Select(group => group.First()).ToList();
                }
                catch (InvalidDataException e)
                {
                    Log.Warn($"Skipping App '{contract.DisplayName}': '{e.Message}'");
                }
            }
            
            // The result is returned as a new list.
            return apps.ToList();
        }

        /// <summary>
        /// Every shortcut starts as unavailable with no remedies. Duplicate IDs are removed within
        /// each site only, so the same ID may appear under two sites.
        /// </summary>
        public static AppShortcutStore ParseEntitlementApps(IEnumerable<SiteEntitlements> siteEntitlements)
        {
            var appShortcutStore = new AppShortcutStore();
            foreach (var siteEntitlement in siteEntitlements)
            {
                var shortcutsForSite = new List<AppShortcut>();
                foreach (var entitlement in siteEntitlement.Entitlements)
                {
                    if (string.IsNullOrEmpty(entitlement.Name))
                    {
                        Log.Warn("Skipping entitlement with empty Name; cannot form stable app IDs.");
                        continue;
                    }
                    
                    // Each shortcut of the entitlement becomes one AppShortcut whose ID is built
                    // from the shortcut name and the entitlement name.
                    entitlement.AppShortcuts.ForEach(shortcut =>
                    {
                        shortcutsForSite.Add(new AppShortcut
                        {
                            Id = ParseAppId(shortcut.Name, entitlement.Name),
                            GroupName = shortcut.GroupName,
                            SiteName = siteEntitlement.Name,
                            EntitlementName = entitlement.Name,
                            Name = shortcut.Name,
                            Description = shortcut.Description,
                            IconColor = shortcut.ColorCode,
                            Uri = shortcut.Url,
                            IsAvailable = false,
                            Remedies = []
                        });
                    });
                }
                
                // brokered entitlements
                foreach (var brokeredEntitlement in siteEntitlement.BrokeredEntitlements)
                {
                    // Brokered entitlements that cannot be parsed come back as null and are not
                    // added.
                    if (ParseBrokeredEntitlement(brokeredEntitlement, siteEntitlement.Name) is {} brokeredEnt)
                        shortcutsForSite.Add(brokeredEnt);
                }
                
                // Remove duplicates
                appShortcutStore.Add(
                    siteEntitlement.Name,
                    shortcutsForSite
                        .GroupBy(s => s.Id)
                        .Select(g => g.First())
                        .ToList()
                );
            }
            return appShortcutStore;
        }
        
        /// <summary>
        /// Returns null on an unsupported platform, for an empty name, or for an unknown type. An
        /// invalid host or port still yields a shortcut, but with RemoteConnection set to null.
        /// Unlike ParseBrokered, login credentials are always required here.
        /// </summary>
        private static AppShortcut? ParseBrokeredEntitlement(BrokeredEntitlementContract entitlement, string siteName)
        {
            if (!BrokeredSupported)
            {
                Log.Debug($"Skipping brokered entitlement '{entitlement.Name}': unsupported on this platform");
                return null;
            }

            if (string.IsNullOrEmpty(entitlement.Name))
            {
                Log.Warn("Skipping brokered entitlement with empty Name; cannot form stable app IDs.");
                return null;
            }

            var shortcutType = ParseEntitlementShortcutType(entitlement.Type);
            if (shortcutType is null)
            {
                Log.Warn($"Skipping brokered entitlement '{entitlement.Name}': unparseable type '{entitlement.Type}'");
                return null;
            }

            BrokeredShortcutContract? shortcut = entitlement.AppShortcut;
            var connectionInfo = new RemoteConnectionInfo
            {
                Host = entitlement.Host,
                Port = entitlement.Port,
                RequireLoginCredentials = true,
                SessionRecording = entitlement.RecordingEnabled,
                DisclosureMessage = entitlement.DisclosureMessage,
            };

            if (!connectionInfo.IsValid())
            {
                Log.Warn($"Dropping brokered connection for '{entitlement.Name}': invalid host/port '{entitlement.Host}:{entitlement.Port}'");
            }

            return new AppShortcut
            {
                Id = ParseAppId(shortcut.Name, entitlement.Name),
                GroupName = shortcut.GroupName,
                SiteName = siteName,
                EntitlementName = entitlement.Name,
                Name = shortcut.Name,
                Type = shortcutType,
                Description = shortcut.Description,
                IconColor = shortcut.ColorCode,
                Uri = null,
                RemoteConnection = connectionInfo.IsValid() ? connectionInfo : null,
                IsAvailable = false,
                Remedies = []
            };
        }
        
        /// <summary>
        /// Matching is case-insensitive, so "BrokeredRDP" maps to Rdp; any other value, or null,
        /// gives null.
        /// </summary>
        private static AppShortcutType? ParseEntitlementShortcutType(string? type) => type?.ToLowerInvariant() switch
        {
            "brokeredssh" => AppShortcutType.Ssh,
            "brokeredrdp" => AppShortcutType.Rdp,
            _ => null
        };

        /// <summary>
        /// With shortcut "ssh" and entitlement "srv", the ID is "srv-ssh"; with a null or empty
        /// shortcut name it is just "srv".
        /// </summary>
        private static string ParseAppId(string? shortcutName, string entitlementId)
        {
            return string.IsNullOrEmpty(shortcutName) ? entitlementId : $"{entitlementId}-{shortcutName}";
        }
        
        /// <summary>
        /// A named data entry uses its own name; otherwise the contract's display name is used,
        /// which may be null.
        /// </summary>
        private static string? ParseAppName(string? shortcutName, string? displayName)
        {
            return string.IsNullOrEmpty(shortcutName) ? displayName : shortcutName;
        }

        private static ClientAppData ParseAppDataContract(AppDataContract contract, bool isBrokered)
        {
            if (isBrokered)
            {
                return new ClientAppData(contract.Description ?? "", contract.GroupName ?? "", contract.Url, contract.ColorCode);
            }
            
            // must match: "<protocol>:<characters which are not a space or a quotation mark>"
            if (contract.Url == null || !Regex.IsMatch(contract.Url, """^[a-zA-Z][a-zA-Z0-9.+\-]*:[^ "]*"""))
            {
                // ParseSiteApps catches this exception and skips the whole app.
                throw new InvalidDataException($"Failed to validate the incoming URI '{contract.Url}'");
            }

            return new ClientAppData(contract.Description ?? "", contract.GroupName ?? "", contract.Url, contract.ColorCode);
        }

        /// <summary>
        /// The protocol is matched case-insensitively against "ssh" and "rdp". A null host becomes
        /// an empty string before validation. Login credentials are required only when the
        /// credentials are not injected.
        /// </summary>
        private static (RemoteConnectionInfo?, AppShortcutType?) ParseBrokered(BrokeredContract? brokered)
        {
            if (brokered == null)
            {
                return (null, null);
            }

            AppShortcutType? shortcutType = brokered.Protocol?.ToLowerInvariant() switch
            {
                "ssh" => AppShortcutType.Ssh,
                "rdp" => AppShortcutType.Rdp,
                _ => null
            };
            if (shortcutType == null)
            {
                Log.Warn($"Could not parse brokered protocol '{brokered.Protocol}'");
                return (null, null);
            }

            var remoteConnectionInfo = new RemoteConnectionInfo()
            {
                Host = brokered.Host ?? "",
                Port = brokered.Port,
                RequireLoginCredentials = !brokered.CredentialsInjected,
                SessionRecording = brokered.SessionRecording,
                DisclosureMessage = brokered.DisclosureMessage
            };

            if (!remoteConnectionInfo.IsValid())
            {
                Log.Warn($"Dropping brokered connection: invalid host/port '{brokered.Host}:{brokered.Port}'");
                return (null, shortcutType);
            }

            return (remoteConnectionInfo, shortcutType);
        }

        /// <summary>
        /// Carries the remedy's method, active flag and group ID over as they are, and converts its
        /// parameters separately.
        /// </summary>
        private static ClientAppRemedy ParseAppRemedyContract(AppRemedyContract contract)
        {
            return new ClientAppRemedy(contract.Method, contract.Active, contract.GroupId, ParseRemedyParamsContract(contract.Params));
        }

        /// <summary>
        /// Missing parameters become a params object whose fields are all null. Otherwise the third
        /// RemedyProperties value is always null.
        /// </summary>
        private static ClientAppRemedyParams ParseRemedyParamsContract(AppRemedyParamsContract? contract)
        {
            if (contract == null)
            {
                return new ClientAppRemedyParams(null, null, new RemedyProperties(null, null, null));
            }
            var remedyProperties = new RemedyProperties(contract.ClaimsSuffix, contract.ProviderId, null);
            return new ClientAppRemedyParams(contract.ActionIdentifier, contract.Message, remedyProperties);
        }
    }
}
