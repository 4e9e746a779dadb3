/*
 * Wraps one incoming request contract together with the logic that handles it. The contract is
 * stored at construction. The public ProcessAsync hands it, the current login action and the
 * status provider's action center to the subclass's abstract overload, which produces the JSON-RPC
 * result.
 */
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using System.Threading.Tasks;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming
{
    public abstract class EmpowerContractLogic<TContract>
    {
        private readonly TContract _contract;

        protected EmpowerContractLogic(TContract contract)
        {
            _contract = contract;
        }

        public Task<EmpowerJsonRpcResult> ProcessAsync(ILoginAction loginAction, StatusProvider statusProvider)
        {
            return ProcessAsync(_contract, loginAction, statusProvider, statusProvider.ActionCenter);
        }

        protected abstract Task<EmpowerJsonRpcResult> ProcessAsync(TContract contract, ILoginAction loginAction, StatusProvider statusProvider, IActionCenterSession actionCenter);
    }
}
