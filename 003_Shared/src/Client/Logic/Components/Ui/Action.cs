/*
 * Holds a UI action's state and the events that report it. Each public operation either changes
 * the state through SetStateAsync or raises one of the async events through
 * AsyncEvent.InvokeAsync. A new action starts in WaitingForUserInput. SubmitAsync moves it to
 * UserInputReceived, and that is the only change that also runs the OnUserInputAsync handlers.
 * FinishAsync and CancelAsync move it to Done or Cancelled. ResetEvents detaches the activate,
 * deactivate, cancel and user-input subscribers but leaves OnStateChange and OnStateUpdated
 * attached.
 */
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Ui;

public abstract class Action : IAction
{
    private ActionState _state;

    /// <inheritdoc />
    public event OnStateChangeDelegate? OnStateChange;

    /// <inheritdoc />
    public event System.Action? OnStateUpdated;

    /// <inheritdoc />
    public event Func<Task>? OnActivateAsync;

    /// <inheritdoc />
    public event Func<Task>? OnDeactivateAsync;

    /// <inheritdoc />
    public event Func<Task>? OnUserInputAsync;

    /// <inheritdoc />
    public event Func<Task>? OnCancelAsync;

    /// <summary>
    /// Current state of an action.
    /// </summary>
    public ActionState State => _state;

    /// <summary>
    /// OnStateChange fires on every call. If SubmitAsync is called twice, it fires twice, but
    /// OnUserInputAsync runs only the first time, because the second call finds the state already
    /// equal.
    /// </summary>
    private async Task SetStateAsync(ActionState state)
    {
        // Trigger state change event even if action state not changed.
        OnStateChange?.Invoke(state);

        // Only updates state & invoke events when action state chnages.
        if (_state != state)
        {
            // The field is assigned before OnStateUpdated so that handlers reading State see the
            // new value.
            _state = state;
            OnStateUpdated?.Invoke();
            if (_state == ActionState.UserInputReceived)
            {
                await AsyncEvent.InvokeAsync(OnUserInputAsync).ConfigureAwait(false);
            }
        }
    }

    public ErrorMessage? ErrorMessage { get; set; }

    public ErrorMessage? LogoutErrorMessage { get; set; }

    public List<string> GroupIds { get; set; } = new();

    protected Action()
    {
        // Always start in the waiting state
        _state = ActionState.WaitingForUserInput;
    }

    public virtual void RemoveErrorMessage()
    {
        ErrorMessage = null;
    }

    /// <inheritdoc />
    public async Task FinishAsync()
    {
        await SetStateAsync(ActionState.Done).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public Task ActivateAsync()
    {
        return AsyncEvent.InvokeAsync(OnActivateAsync);
    }

    /// <inheritdoc />
    public async Task DeactivateAsync()
    {
        await AsyncEvent.InvokeAsync(OnDeactivateAsync).ConfigureAwait(false);

        // The error message is cleared only after the deactivation handlers have been awaited, so
        // they can still read it.
        RemoveErrorMessage();
    }

    /// <inheritdoc />
    public Task SubmitAsync()
    {
        return SetStateAsync(ActionState.UserInputReceived);
    }

    /// <inheritdoc />
    public async Task CancelAsync()
    {
        // The state becomes Cancelled before the OnCancelAsync handlers run, so they see the
        // cancelled state.
        await SetStateAsync(ActionState.Cancelled).ConfigureAwait(false);
        await AsyncEvent.InvokeAsync(OnCancelAsync).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public Task WaitForUserInputAsync()
    {
        return SetStateAsync(ActionState.WaitingForUserInput);
    }

    public void ResetEvents()
    {
        OnActivateAsync = null;
        OnDeactivateAsync = null;
        OnCancelAsync = null;
        OnUserInputAsync = null;
    }
}
