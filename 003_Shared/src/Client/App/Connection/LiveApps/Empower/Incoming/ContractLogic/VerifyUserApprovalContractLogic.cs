/*
 * Handles the incoming user-approval request. It awaits AcceptUserApprovalAsync on the setup logic
 * and then returns the general success result; an exception from the acceptance reaches the caller
 * instead.
 */
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class VerifyUserApprovalContractLogic : EmpowerContractLogic<VerifyUserApprovalContract>
{
	public VerifyUserApprovalContractLogic(VerifyUserApprovalContract contract) : base(contract)
	{
	}

	protected override async Task<EmpowerJsonRpcResult> ProcessAsync(VerifyUserApprovalContract contract,
		ILoginAction loginAction, StatusProvider statusProvider, IActionCenterSession actionCenter)
	{
		await statusProvider.SetupLogic.AcceptUserApprovalAsync().ConfigureAwait(false);
		return EmpowerJsonRpcReturnCodes.GeneralSuccess;
	}
}
