/*
 * Chooses which UI view to show from the connection status. An idle client goes to setup when no
 * profile is selected and to login otherwise. Any status not listed also maps to login.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Types;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Extensions;

public static class StatusProviderExtensions
{
    public static ModelViewType GetView(this StatusProvider statusProvider)
    {
        var connectionStatus = statusProvider.ConnectionStatus;
        // Only consulted for the Idle case.
        var hasSelectedProfile = statusProvider.AppSettings.Setup.SelectedProfile != null;

        return connectionStatus switch
        {
            ConnectionStatus.Idle when !hasSelectedProfile => ModelViewType.Setup,
            ConnectionStatus.Idle => ModelViewType.Login,
            ConnectionStatus.Connecting => ModelViewType.Connecting,
            ConnectionStatus.Connected => ModelViewType.Connected,
            ConnectionStatus.PartiallyConnected => ModelViewType.PartiallyConnected,
            ConnectionStatus.NoneConnected => ModelViewType.NoneConnected,
            ConnectionStatus.Disconnecting => ModelViewType.Disconnecting,
            _ => ModelViewType.Login
        };
    }
}
