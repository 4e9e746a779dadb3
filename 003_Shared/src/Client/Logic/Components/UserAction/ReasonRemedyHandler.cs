/*
 * Asks the user for a reason when a reason remedy arrives, then records the answer as a device
 * claim under the remedy's claim suffix. An empty answer shows the prompt again. A missing suffix
 * still ends with success feedback, but no claim is added.
 */
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.DeviceClaims.Interfaces;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.UserAction;

public class ReasonRemedyHandler : UserActionLifeCycleHandler
{
    private readonly IDeviceClaimsHandler _claimsHandler;

    /// <summary>
    /// The claims handler is where accepted reasons are stored.
    /// </summary>
    public ReasonRemedyHandler(UserActionLifeCycleLogic logic, IDeviceClaimsHandler claimsHandler) : base(logic)
    {
        _claimsHandler = claimsHandler;
    }

    public override async Task ConsumeAsync(IConsumable action, ConsumableProperties? props)
    {
        if (action is not RemedyReason reason)
        {
            return;
        }

        var properties = reason.RemedyProperties;
        // Copies the claim suffix and display name from the remedy properties, so ProcessAsync can
        // store the claim without the original remedy.
        var reasonAction = new ReasonAction(reason.ActionIdentifier, properties.ClaimSuffix, reason.Message, properties.DisplayName, reason.GroupId);

        await RequestActionAsync(reasonAction, props).ConfigureAwait(false);
    }

    public override async Task ProcessAsync(IUserAction action)
    {
        if (action is not ReasonAction reasonAction)
        {
            return;
        }

        // An empty or null reason is not accepted; the same prompt is shown again.
        if (string.IsNullOrEmpty(reasonAction.Reason))
        {
            await Logic.RequestNewInputAsync(reasonAction).ConfigureAwait(false);
            return;
        }

        // Without a suffix there is no claim name to use; the prompt is still closed as successful
        // so the user is not stuck.
        if (string.IsNullOrEmpty(reasonAction.ClaimsSuffix))
        {
            Log.Warn("Cannot add reason claim: ClaimsSuffix is null or empty; skipping.");
            await ShowSuccessfulFeedbackAsync(action).ConfigureAwait(false);
            return;
        }

        _claimsHandler.AddReasonClaim(reasonAction.ClaimsSuffix, reasonAction.Reason);
        await ShowSuccessfulFeedbackAsync(action).ConfigureAwait(false);
    }
}
