/*
 * Handles the incoming set-profile request. It turns off auto-login, then switches the
 * StatusProvider to the requested profile and reports success. An InvalidOperationException
 * becomes an error result carrying its message.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class SetProfileContractLogic : EmpowerContractLogic<SetProfileContract>
{
	public SetProfileContractLogic(SetProfileContract contract) : base(contract)
	{
	}

	protected override Task<EmpowerJsonRpcResult> ProcessAsync(SetProfileContract contract, ILoginAction loginAction,
		StatusProvider statusProvider, IActionCenterSession actionCenter)
	{
		try
		{
			// Set before the switch, so auto-login stays off even when SwitchProfile throws.
			statusProvider.ShouldAutoLogin = false;
			statusProvider.SwitchProfile(contract.Profile);
			return Task.FromResult(EmpowerJsonRpcReturnCodes.GeneralSuccess);
		}
		catch (InvalidOperationException invalidOperationException)
		{
			return Task.FromResult(EmpowerJsonRpcResult.CreateErrorWithCustomMessage(invalidOperationException.Message));
		}
	}
}
