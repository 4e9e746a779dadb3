using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Accepts the profile configurations pushed by the controller.
/// </summary>
public class RespondProfileConfigurationUpdateContractLogic(RespondGenericContract contract) : EmpowerUserActionContractLogic<RespondGenericContract, ProfileConfigurationUpdateAction>(contract)
{
    protected override void SetActionData(RespondGenericContract contract, ProfileConfigurationUpdateAction action)
    {
        // Nothing to copy: the response carries only the id.
    }
}
