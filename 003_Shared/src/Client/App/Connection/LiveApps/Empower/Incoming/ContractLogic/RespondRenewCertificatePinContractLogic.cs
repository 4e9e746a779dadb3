/*
 * Copies the PIN from the UI's reply into the certificate renewal action that the base class hands
 * to SetActionData.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Renews the certificate sign-in with the PIN given.
/// </summary>
public class RespondRenewCertificatePinContractLogic(RespondCertificatePinContract contract) : EmpowerUserActionContractLogic<RespondCertificatePinContract, RenewCertificatePinAction>(contract)
{
    protected override void SetActionData(RespondCertificatePinContract contract, RenewCertificatePinAction action)
    {
        // The null-forgiving operator only silences the compiler warning, so a missing PIN is
        // still passed on as null.
        action.Pin = contract.Pin!;
    }
}
