/*
 * Holds the state that the Empower views render: the current view type, session details, user
 * actions, sites, shortcuts and entitlements. It also has read-through properties for settings and
 * status flags that always query the StatusProvider passed to the constructor.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Tokens;
using Shared.Client.Vpn;

namespace Shared.Client.App.Connection.LiveApps.Empower.Types
{
    public class ModelData
    {
        StatusProvider _statusProvider;
        public ModelViewType View;
        public SessionDetailsContract SessionDetails;
        public List<IUserAction> UserActions;
        public List<Site> Sites;
        public List<AppShortcut> AppShortcuts;
        public List<SiteEntitlements> SiteEntitlements;

        /// <summary>
        /// Starts every list empty and SessionDetails non-null, so views can read them before any
        /// data arrives.
        /// </summary>
        public ModelData(StatusProvider statusProvider)
        {
            _statusProvider = statusProvider;
            SessionDetails = new SessionDetailsContract();
            UserActions = new List<IUserAction>();
            Sites = new List<Site>();
            AppShortcuts = new List<AppShortcut>();
            SiteEntitlements = new List<SiteEntitlements>();
        }

        /// <summary>
        /// Read on each access, so these reflect the provider's current values rather than those at
        /// construction.
        /// </summary>
        public AppSettings AppSettings => _statusProvider.AppSettings;
        public ControllerDefinedClientSettings ClientSettings => _statusProvider.ClientSettings;
        public string HelpUrl => _statusProvider.HelpUrl;
        public bool ProfileSelectionOngoing => _statusProvider.ProfileSelectionOngoing;
        public bool CollectiveFailoverJustCompleted => _statusProvider.CollectiveFailoverJustCompleted;

        /// <summary>
        /// Connecting already counts as logged in; Setup, Login and any unlisted view type return
        /// false.
        /// </summary>
        public static bool IsLoggedIn(ModelViewType type)
        {
            switch (type)
            {
                case ModelViewType.Connecting:
                case ModelViewType.Connected:
                case ModelViewType.NoneConnected:
                case ModelViewType.PartiallyConnected:
                    return true;
                case ModelViewType.Setup:
                case ModelViewType.Login:
                    return false;
                default:
                    return false;
            }
        }
    }
}
