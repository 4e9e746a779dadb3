/*
 * Copies the certificate PIN from the contract onto the given enter-password certificate PIN
 * action.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Answers an enter-password remedy with the certificate PIN given.
/// </summary>
public class RespondEnterPasswordCertificatePinContractLogic(RespondCertificatePinContract contract) : EmpowerUserActionContractLogic<RespondCertificatePinContract, EnterPasswordCertificatePinAction>(contract)
{
    protected override void SetActionData(RespondCertificatePinContract contract, EnterPasswordCertificatePinAction action)
    {
        // The null-forgiving operator only quiets the compiler; a null PIN is assigned as it is.
        action.Pin = contract.Pin!;
    }
}
