/*
 * Shows a password-expiry warning as a user action that the user can only dismiss: processing the
 * action just removes its request.
 */
using Shared.Client.Logic.Components.Controller.Types;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.UserAction;

public class PasswordWarningRemedyHandler : UserActionLifeCycleHandler
{
    public PasswordWarningRemedyHandler(UserActionLifeCycleLogic logic) : base(logic)
    {
    }

    public override async Task ConsumeAsync(IConsumable consumable, ConsumableProperties? props)
    {
        if (consumable is not PasswordWarningConsumable warning)
        {
            return;
        }

        // Carries the warning's text and its expiry value into the prompt shown to the user.
        var action = new PasswordExpirationAction(warning.Message, warning.Expires);

        await RequestActionAsync(action, props).ConfigureAwait(false);
    }

    public override async Task ProcessAsync(IUserAction action)
    {
        if (action is PasswordExpirationAction userAction)
        {
            // Acknowledging the warning removes the prompt; nothing else is recorded.
            await Logic.RemoveRequestAsync(userAction).ConfigureAwait(false);
        }
    }
}
