/*
 * Shows the message of the day once per text. A consumable is dropped when its message matches the
 * last one this handler saw, or when settings mark it as confirmed for its collective. Otherwise
 * any action with the same id is replaced, and processing removes it.
 */
using System.Threading.Tasks;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.UserAction;

public class MotdHandler(UserActionLifeCycleLogic logic, ISettingsManager settingsManager) : UserActionLifeCycleHandler(logic)
{
    private string? _lastMessage;

    public override async Task ConsumeAsync(IConsumable action, ConsumableProperties props)
    {
        if (action is not MotdConsumable motd)
        {
            return;
        }

        if (motd.Message == _lastMessage || settingsManager.IsConfirmedMessageOfTheDay(motd.Collective, motd.Message))
        {
            Log.Info("Motd already shown. Ignoring.");
            return;
        }

        var motdAction = new MessageOfTheDayAction(motd.Collective, motd.Message)
        {
            ShowFullscreen = motd.ShowFullscreen
        };

        // Removing the existing action first keeps one MOTD action pending; for an empty message
        // this removal is all that happens.
        if (Logic.GetActionWithLock(motdAction.Id, out var existingAction))
        {
            await Logic.RemoveRequestAsync(existingAction).ConfigureAwait(false);
        }

        // Set before the empty check, so an empty message lets the previous text pass this
        // comparison again.
        _lastMessage = motd.Message;

        if (!string.IsNullOrEmpty(motd.Message))
        {
            await RequestActionAsync(motdAction, props).ConfigureAwait(false);
        }
    }

    public override async Task ProcessAsync(IUserAction action)
    {
        if (action is MessageOfTheDayAction)
        {
            await Logic.RemoveRequestAsync(action).ConfigureAwait(false);
        }
    }
}
