using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Login.Tasks;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.FIDO2;

namespace Shared.Client.Logic.Components.UserAction;

/// <summary>
/// Turns an OTP remedy into a passcode prompt: the seed from the controller fills the action (typed
/// code, RADIUS challenge, push or security key), then the code, the push approval or the key
/// result is validated. Derived handlers swap where seeds come from and where codes are validated.
/// </summary>
public class OtpRemedyHandler(UserActionLifeCycleLogic logic) : UserActionLifeCycleHandler(logic)
{
    /// <summary>
    /// Actions whose seed this handler set up; OTP actions of other handlers are left to them.
    /// </summary>
    private readonly HashSet<OtpAction> _actions = [];

    private OtpAction? _fido2Action;
    private FIDO2Otp? _fido2Seed;

    public override async Task ConsumeAsync(IConsumable action, ConsumableProperties? props)
    {
        if (action is RemedyOtp remedyOtp)
        {
            var otpAction = new OtpAction(remedyOtp.ActionIdentifier, remedyOtp.Message, remedyOtp.RemedyProperties, remedyOtp.GroupId!, false);
            await RequestActionAsync(otpAction, props).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Shows the action again, keeping its processing flag; the seed has been applied by then.
    /// </summary>
    public Task RequestNewInputAsync(OtpAction action)
    {
        action.Initializing = false;
        return Logic.RequestNewInputAsync(action, action.Processing);
    }

    protected override async Task InitiateActionAsync(IUserAction action)
    {
        if (action is not OtpAction otpAction)
        {
            await base.InitiateActionAsync(action).ConfigureAwait(false);
            return;
        }

        // Shown while initializing, so the user sees the prompt before the seed arrives.
        await Logic.RequestNewInputAsync(otpAction).ConfigureAwait(false);
        if (!await InitializeOtpSeedAsync(otpAction).ConfigureAwait(false))
        {
            otpAction.ErrorMessage = new ErrorMessage(DisplayMessages.InternalError);
            await RequestNewInputAsync(otpAction).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Fetches the seed for the action's provider and lets it fill the action; false when no seed
    /// could be had.
    /// </summary>
    protected async Task<bool> InitializeOtpSeedAsync(OtpAction action)
    {
        var (success, seed) = await InitializeOtpSeedAsync(action.RemedyProperties.ProviderId).ConfigureAwait(false);
        if (!success || seed == null)
        {
            Log.Warn($"Unable to initialize OTP seed for {action.RemedyProperties}");
            return false;
        }

        lock (_actions)
        {
            if (_actions.Add(action))
            {
                action.OnCancelAsync += () =>
                {
                    lock (_actions)
                    {
                        _actions.Remove(action);
                    }
                    return Task.CompletedTask;
                };
            }
        }

        await seed.InitializeActionAsync(action, this).ConfigureAwait(false);
        // A secret seed only fills the action; the other seeds request input themselves.
        if (seed is SecretOtp)
        {
            await RequestNewInputAsync(action).ConfigureAwait(false);
        }

        return true;
    }

    protected virtual Task<(bool success, IOtpSeed? seed)> InitializeOtpSeedAsync(Guid providerId)
    {
        return Logic.InitializeOtpSeedAsync(providerId);
    }

    /// <summary>
    /// Sends the OTP; throws <see cref="ErrorMessageException"/> when it is rejected.
    /// </summary>
    protected virtual Task ValidateOtpAsync(OtpRequestInformation otpInfo, OtpAction otpAction, Func<bool> isCanceled)
    {
        return Logic.ValidateOtpAsync(otpInfo, isCanceled);
    }

    /// <summary>
    /// Sends "push" in the background; when the controller answers, the action is submitted so
    /// that <see cref="ProcessAsync"/> reports the outcome.
    /// </summary>
    public void StartOtpTask(OtpAction action)
    {
        var pushTask = new PushOtpTask();
        action.PushTask = pushTask;
        bool IsCanceled() => pushTask.Canceled || action.State == ActionState.Cancelled;
        var info = new OtpRequestInformation(action.RemedyProperties, "push", action.RadiusState, action.Timeout, true, false, action.SendPassword);
        pushTask.Task = Task.Run(async () =>
        {
            try
            {
                await ValidateOtpAsync(info, action, IsCanceled).ConfigureAwait(false);
            }
            finally
            {
                if (!IsCanceled())
                {
                    pushTask.HasResult = true;
                    await action.SubmitAsync().ConfigureAwait(false);
                }
            }
        });
    }

    /// <summary>
    /// Starts the security-key operation; its state changes update the prompt, and a result is
    /// submitted for validation.
    /// </summary>
    public void StartFido2OtpTask(OtpAction action, FIDO2Otp seed)
    {
        _fido2Action = action;
        _fido2Seed = seed;
        var fido2Handler = Logic.Fido2Handler;
        fido2Handler.OnStateChangeAsync -= HandleFido2StateChangeAsync;
        fido2Handler.OnStateChangeAsync += HandleFido2StateChangeAsync;
        var fido2Task = new FIDO2OtpTask();
        action.PushTask = fido2Task;
        fido2Task.Task = Task.Run(() => fido2Handler.InitiateAsync(seed));
    }

    private async Task HandleFido2StateChangeAsync()
    {
        var action = _fido2Action;
        if (action == null)
        {
            return;
        }

        var fido2Handler = Logic.Fido2Handler;
        action.Fido2PinRequired = false;
        switch (fido2Handler.Status)
        {
            case Fido2Status.PinRequired:
                action.Fido2PinRequired = true;
                action.Processing = false;
                action.ErrorMessage = null;
                break;
            case Fido2Status.Error:
                action.Processing = false;
                action.ErrorMessage = new ErrorMessage(fido2Handler.Error.Item1 ?? DisplayMessages.FIDO2InternalError);
                break;
            case Fido2Status.Success:
                if (action.PushTask != null)
                {
                    action.PushTask.HasResult = true;
                }
                await action.SubmitAsync().ConfigureAwait(false);
                return;
            case Fido2Status.WaitingForAuthenticator:
                if (!string.IsNullOrEmpty(fido2Handler.Error.Item1))
                {
                    action.ErrorMessage = new ErrorMessage(fido2Handler.Error.Item1);
                }
                break;
        }

        await RequestNewInputAsync(action).ConfigureAwait(false);
    }

    public override async Task ProcessAsync(IUserAction action)
    {
        if (action is not OtpAction otpAction)
        {
            return;
        }

        lock (_actions)
        {
            if (!_actions.Contains(otpAction))
            {
                return;
            }
        }

        if (otpAction.IsFido2)
        {
            await ProcessFido2Async(otpAction).ConfigureAwait(false);
        }
        else if (otpAction.IsPush)
        {
            await ProcessPushAsync(otpAction).ConfigureAwait(false);
        }
        else
        {
            var info = new OtpRequestInformation(otpAction.RemedyProperties, otpAction.Otp ?? "", otpAction.RadiusState, otpAction.Timeout, false, false, otpAction.SendPassword);
            await ReportAsync(otpAction, () => ValidateOtpAsync(info, otpAction, () => otpAction.State == ActionState.Cancelled)).ConfigureAwait(false);
        }
    }

    private async Task ProcessPushAsync(OtpAction action)
    {
        var pushTask = action.PushTask;
        if (pushTask == null)
        {
            // The user asked for another push after the last one ended.
            action.Processing = true;
            StartOtpTask(action);
            await RequestNewInputAsync(action).ConfigureAwait(false);
            return;
        }

        if (!pushTask.HasResult)
        {
            // Still waiting for the approval on the device.
            await RequestNewInputAsync(action).ConfigureAwait(false);
            return;
        }

        action.PushTask = null;
        await ReportAsync(action, () => pushTask.Task).ConfigureAwait(false);
    }

    private async Task ProcessFido2Async(OtpAction action)
    {
        var fido2Handler = Logic.Fido2Handler;
        fido2Handler.Pin = action.Fido2Pin;
        action.Fido2Pin = null;

        if (fido2Handler.Status == Fido2Status.Success && action.PushTask is { HasResult: true })
        {
            action.PushTask = null;
            var info = new OtpRequestInformation(action.RemedyProperties, fido2Handler.Result, action.RadiusState, action.Timeout, false, true, false);
            await ReportAsync(action, () => ValidateOtpAsync(info, action, fido2Handler.IsCanceled)).ConfigureAwait(false);
            await fido2Handler.ResetAsync().ConfigureAwait(false);
            return;
        }

        // No key operation runs, so a new one is started; otherwise the PIN has been passed on.
        if ((fido2Handler.Status is Fido2Status.Inactive or Fido2Status.Error || fido2Handler.IsCanceled()) && _fido2Seed != null)
        {
            await fido2Handler.ResetAsync().ConfigureAwait(false);
            action.RemoveErrorMessage();
            action.Processing = true;
            StartFido2OtpTask(action, _fido2Seed);
        }

        await RequestNewInputAsync(action).ConfigureAwait(false);
    }

    /// <summary>
    /// Shows the check mark after an accepted OTP, or the error on the same prompt so the user can
    /// try again.
    /// </summary>
    private async Task ReportAsync(OtpAction action, Func<Task> validateAsync)
    {
        try
        {
            await validateAsync().ConfigureAwait(false);
            // A cancelled or already removed prompt gets no feedback.
            if (action.State == ActionState.Cancelled || !Logic.GetActionWithLock(action.Id!, out _))
            {
                return;
            }

            lock (_actions)
            {
                _actions.Remove(action);
            }
            await ShowSuccessfulFeedbackAsync(action).ConfigureAwait(false);
        }
        catch (RadiusReinitializeException e)
        {
            // The RADIUS challenge is spent; a new one is fetched and the user enters a new code.
            action.Processing = false;
            action.ErrorMessage = new ErrorMessage(DisplayMessages.RadiusReEnter);
            action.ExtraErrorMessage = new ErrorMessage(e.ExtraMessage);
            await InitializeOtpSeedAsync(action).ConfigureAwait(false);
            await RequestNewInputAsync(action).ConfigureAwait(false);
        }
        catch (ErrorMessageException e)
        {
            action.Processing = false;
            action.ErrorMessage = e.ErrorMessage;
            action.ExtraErrorMessage = e.ExtraErrorMessage;
            await RequestNewInputAsync(action).ConfigureAwait(false);
        }
    }
}
