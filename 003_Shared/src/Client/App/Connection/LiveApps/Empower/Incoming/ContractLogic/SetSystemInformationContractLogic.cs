/*
 * Handles the incoming system-information request. It forwards locale, OS, version, device id,
 * browser and host from the contract to the StatusProvider in that order and returns the general
 * success result.
 */
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class SetSystemInformationContractLogic : EmpowerContractLogic<SetSystemInformationContract>
{
	public SetSystemInformationContractLogic(SetSystemInformationContract contract) : base(contract)
	{
	}

	protected override Task<EmpowerJsonRpcResult> ProcessAsync(SetSystemInformationContract contract,
		ILoginAction loginAction, StatusProvider statusProvider, IActionCenterSession actionCenter)
	{
		statusProvider.SetSystemInformation(contract.Locale, contract.Os, contract.Version, contract.DeviceId,
			contract.Browser, contract.Host);
		return Task.FromResult(EmpowerJsonRpcReturnCodes.GeneralSuccess);
	}
}
