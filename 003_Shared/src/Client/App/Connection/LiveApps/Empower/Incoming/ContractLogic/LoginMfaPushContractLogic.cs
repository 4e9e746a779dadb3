using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Starts the push approval of an onboarding OTP action; any other login action is rejected.
/// </summary>
public class LoginMfaPushContractLogic(EmptyContract contract) : EmpowerContractLogic<EmptyContract>(contract)
{
    protected override async Task<EmpowerJsonRpcResult> ProcessAsync(EmptyContract contract, ILoginAction loginAction,
            StatusProvider statusProvider, IActionCenterSession actionCenter)
    {
        if (loginAction is not OnBoardingOtpAction action)
        {
            return EmpowerJsonRpcReturnCodes.GeneralError;
        }

        action.RemoveErrorMessage();
        await action.SubmitAsync().ConfigureAwait(false);

        return EmpowerJsonRpcReturnCodes.GeneralSuccess;
    }
}
