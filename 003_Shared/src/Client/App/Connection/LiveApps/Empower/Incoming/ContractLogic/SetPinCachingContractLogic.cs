/*
 * Handles the incoming set-PIN-caching request. It passes the contract's PinCaching value to the
 * StatusProvider and returns a result of true as an already completed task.
 */
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class SetPinCachingContractLogic : EmpowerContractLogic<SetPinCachingContract>
{
	public SetPinCachingContractLogic(SetPinCachingContract contract) : base(contract)
	{
	}

	protected override Task<EmpowerJsonRpcResult> ProcessAsync(SetPinCachingContract contract, ILoginAction loginAction,
		StatusProvider statusProvider, IActionCenterSession actionCenter)
	{
		statusProvider.SetPinCaching(contract.PinCaching);
		return Task.FromResult(EmpowerJsonRpcResult.CreateResult(true));
	}
}
