/*
 * Base for the user-action handlers. Consume and Process are no-op virtuals, and each subclass
 * overrides the pair to turn its consumable into a prompt and then handle the submitted prompt.
 * RequestActionAsync registers a prompt once per Id: a repeat Id only merges properties and group
 * ids into the existing prompt. It wires state changes so that received input queues the action
 * and Done ends the listener. Cancellation and success feedback both end by removing the request
 * and finishing the listener.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.UserAction;

public abstract class UserActionLifeCycleHandler
{
    protected readonly UserActionLifeCycleLogic Logic;

    protected UserActionLifeCycleHandler(UserActionLifeCycleLogic logic)
    {
        Logic = logic;
    }

    public virtual Task ConsumeAsync(IConsumable action, ConsumableProperties? props)
    {
        return Task.CompletedTask;
    }

    public virtual Task ProcessAsync(IUserAction action)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Copies display properties and merges group ids without duplicates. It re-requests input only
    /// if something was supplied, keeping the action's processing state.
    /// </summary>
    private async Task UpdateConsumablePropsAsync(IUserAction action, ConsumableProperties? props, List<string>? groupIds)
    {
        var changeDetected = false;

        if (props != null)
        {
            action.ShowFullscreen = props.ShowFullscreen;
            action.Source = string.IsNullOrEmpty(props.DisplayName) ? action.Source : props.DisplayName;
            action.Dismissable = props.Dismissible;
            changeDetected = true;
        }

        if (groupIds != null)
        {
            foreach (var groupId in groupIds)
            {
                if (!action.GroupIds.Contains(groupId))
                {
                    action.GroupIds.Add(groupId);
                }
            }
            changeDetected = true;
        }

        if (!changeDetected)
        {
            return;
        }

        await Logic.RequestNewInputAsync(action, action.Processing).ConfigureAwait(false);

        // Fullscreen is one-shot. Example: ShowFullscreen true leads to one request with
        // fullscreen on, then the flag is cleared and a second request is sent with it off.
        if (props?.ShowFullscreen != true)
        {
            return;
        }

        action.ShowFullscreen = false;
        await Logic.RequestNewInputAsync(action, false).ConfigureAwait(false);
    }

    protected async Task RequestActionAsync(IUserAction action, ConsumableProperties? props)
    {
        // A repeat Id updates the existing prompt and returns early, so its handlers are not
        // attached twice.
        if (Logic.GetActionWithLock(action.Id, out var existingAction))
        {
            await UpdateConsumablePropsAsync(existingAction!, props, action.GroupIds).ConfigureAwait(false);
            return;
        }

        await UpdateConsumablePropsAsync(action, props, null).ConfigureAwait(false);

        action.OnStateUpdated += () =>
        {
            var state = action.State;
            // Marks the action as processing before queueing it, so later input requests keep that
            // state.
            if (state == ActionState.UserInputReceived)
            {
                action.Processing = true;
                Logic.EnqueueAction(action);
            }

            if (state == ActionState.Done)
            {
                Logic.FinishUserActionListener();
            }
        };

        action.OnCancelAsync += async () => { await RemoveCancelledActionAsync(action).ConfigureAwait(false); };

        await InitiateActionAsync(action).ConfigureAwait(false);
    }

    protected virtual Task InitiateActionAsync(IUserAction action)
    {
        return Logic.RequestNewInputAsync(action);
    }

    protected async Task RemoveCancelledActionAsync(IUserAction action)
    {
        // The regex inserts spaces into the type name; for example, RenewOidcTokenAction becomes
        // "Renew Oidc Token Action".
        Log.Info($"{Regex.Replace(action.GetType().Name, "([a-z](?=[A-Z])|[A-Z](?=[A-Z][a-z]))", "$1 ")} " +
              $"with message '{action.Message}' has been cancelled by the user.");

        await Logic.RemoveRequestAsync(action).ConfigureAwait(false);
        Logic.FinishUserActionListener();
    }

    protected async Task ShowSuccessfulFeedbackAsync(IUserAction action)
    {
        action.ShowSuccessfulCheck = true;
        await Logic.RequestNewInputAsync(action).ConfigureAwait(false);

        // Removal runs 2000 ms later on the default scheduler and is not awaited, so this method
        // returns while the check is still visible.
        _ = Task.Delay(2000)
            .ContinueWith(async _ =>
            {
                await Logic.RemoveRequestAsync(action).ConfigureAwait(false);
                Logic.FinishUserActionListener();
            }, TaskScheduler.Default);
    }
}
