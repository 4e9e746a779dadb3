/*
 * Builds the setup-screen contract from the Setup given at construction and the current model. The
 * contract holds only the setup section, made by the same shared helper that LoginView uses.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.Types;
using Shared.Client.Logic.Components.Setup;

namespace Shared.Client.App.Connection.LiveApps.Empower.View.Data
{
    public class SetupView
    {
        readonly Setup _setup;

        public SetupView(Setup setup)
        {
            _setup = setup;
        }

        public SetupDataContract GetContract(ModelData model)
        {
            return new SetupDataContract
            {
                Setup = EmpowerOutgoingContractLogic.CreateSetupContract(_setup, model)
            };
        }
    }
}
