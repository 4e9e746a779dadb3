/*
 * Picks which view contract to build from model.View. The four connection states share the
 * connected view. Login builds a contract only when a login action is supplied, and returns null
 * otherwise. Any other view falls back to setup. The three builders are created once, from the
 * same Setup, and reused on every call.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.Types;
using Shared.Client.App.Connection.LiveApps.Empower.View.Data;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.View;

public class ViewContractParser
{
    private readonly SetupView _setupView;
    private readonly LoginView _loginView;
    private readonly ConnectedView _connectedView;

    public ViewContractParser(Setup setup)
    {
        _setupView = new SetupView(setup);
        _loginView = new LoginView(setup);
        _connectedView = new ConnectedView(setup);
    }

    public object? GetViewData(ILoginAction? loginAction, ModelData model)
    {
        return model.View switch
        {
            ModelViewType.Connecting or ModelViewType.Connected or ModelViewType.NoneConnected or ModelViewType.PartiallyConnected => _connectedView.GetContract(model),
            ModelViewType.Login => loginAction == null ? null : _loginView.GetContract(model, loginAction),
            _ => _setupView.GetContract(model),
        };
    }
}
