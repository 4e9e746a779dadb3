/*
 * Applies profile configuration updates behind a single user prompt. The first update payload
 * opens the prompt. Later payloads only replace the stored payload. When the user confirms,
 * ProcessAsync starts a background task that applies the stored payload. It then keeps handing the
 * action back to the queue until the task ends. If the task succeeds but a newer payload arrived
 * meanwhile, the apply step runs again for that payload under the same prompt. A failure shows an
 * error and waits for new input.
 */
using Shared.Client.Logic.Components.Controller.Types;
using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Debug;

namespace Shared.Client.Logic.Components.UserAction;

public class ProfileConfigurationUpdateHandler : UserActionLifeCycleHandler
{
    /// <summary>
    /// The newest payload received. It is non-null while a prompt exists, and it is cleared only
    /// after a successful apply of that same payload.
    /// </summary>
    private ProfileConfigurationUpdateConsumable? _profileConfigurationUpdate;
    /// <summary>
    /// The running or finished apply task; it is null when no attempt is in progress.
    /// </summary>
    private Task? _applyConfigurationTask;
    /// <summary>
    /// The payload the current task is applying. It is compared by reference with
    /// _profileConfigurationUpdate to detect newer arrivals.
    /// </summary>
    private ProfileConfigurationUpdateConsumable? _applyingConfigurationUpdate;

    public ProfileConfigurationUpdateHandler(UserActionLifeCycleLogic logic) : base(logic)
    {
    }

    public override async Task ConsumeAsync(IConsumable consumable, ConsumableProperties? props)
    {
        if (consumable is not ProfileConfigurationUpdateConsumable profileConfigurationUpdate)
        {
            return;
        }

        // Only the first payload creates a prompt; later ones swap the stored payload so one
        // prompt covers them all.
        if (_profileConfigurationUpdate == null)
        {
            Log.Info("Creating update profile configuration action");

            _profileConfigurationUpdate = profileConfigurationUpdate;
            await RequestActionAsync(new ProfileConfigurationUpdateAction(), props).ConfigureAwait(false);
        }
        else
        {
            Log.Debug("Updating existing update profile configuration action");
            _profileConfigurationUpdate = profileConfigurationUpdate;
        }
    }

    public override async Task ProcessAsync(IUserAction action)
    {
        // A confirmation that arrives after the payload was cleared is ignored.
        if (action is not ProfileConfigurationUpdateAction profileConfigurationUpdateAction || _profileConfigurationUpdate == null)
        {
            return;
        }

        if (_applyConfigurationTask == null)
        {
            // Copied to a local so the task applies a fixed payload even if the field is replaced
            // while it runs.
            var update = _profileConfigurationUpdate;
            _applyingConfigurationUpdate = update;
            _applyConfigurationTask = Task.Run(async () =>
            {
                Log.Info("Trigger profile configuration update");
                // Applies the payload held when this attempt started; a newer one is applied after
                // it.
                await update.ApplyProfileConfigurationAsync();
                // Clears any error left from an earlier failed attempt once the apply succeeds.
                profileConfigurationUpdateAction.ErrorMessage = null;
            });
        }

        if (_applyConfigurationTask.IsCompletedSuccessfully)
        {
            // Example: payload A is being applied and B arrives. After A finishes, B differs from
            // A, so the task is reset and the action re-queued; the next pass starts applying B.
            if (_profileConfigurationUpdate != _applyingConfigurationUpdate)
            {
                // A newer payload arrived while applying; apply it under the same prompt.
                _applyConfigurationTask = null;
                Logic.EnqueueAction(profileConfigurationUpdateAction);
                return;
            }

            Log.Info("Profile configuration update successfully applied");

            _profileConfigurationUpdate = null;
            _applyConfigurationTask = null;

            await Logic.RemoveRequestAsync(profileConfigurationUpdateAction).ConfigureAwait(false);
        }
        else if (_applyConfigurationTask.IsFaulted || _applyConfigurationTask.IsCanceled)
        {
            // A faulted task holds an AggregateException, so its inner exception is the real
            // cause; a cancelled task has no exception, which yields the contact-admin message and
            // "Unknown reason".
            var exception = _applyConfigurationTask.Exception?.InnerException ?? _applyConfigurationTask.Exception;
            // Only ErrorMessageException text is shown to the user; any other failure gets the
            // generic contact-admin text.
            var errorMessage = exception is ErrorMessageException
                ? $"{DisplayMessages.InvalidConfigurationUpdate}: {exception.Message}"
                : DisplayMessages.InvalidConfigurationUpdateContactAdmin;

            Log.Error($"Failed to apply profile configuration: {exception?.Message ?? "Unknown reason"}");

            profileConfigurationUpdateAction.ErrorMessage = new ErrorMessage(errorMessage);
            _applyConfigurationTask = null;

            // Trigger new input to request for another configuration update
            await Logic.RequestNewInputAsync(profileConfigurationUpdateAction).ConfigureAwait(false);
        }
        else
        {
            // Wait for configuration update task to finish
            Logic.EnqueueAction(profileConfigurationUpdateAction);
        }
    }
}
