/*
 * Base for actions that track whether a submission is in progress. SubmitWithProcessingAsync sets
 * Processing to true before it submits, and the state-change handler clears it once the state
 * becomes COMPLETED or FAILED. Every assignment of false raises OnProcessingDone, even when the
 * flag was already false.
 */
using System.Threading.Tasks;
using Microsoft.VisualStudio.Threading;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.Ui;

public abstract class ProcessingAction : Action, IProcessingAction
{
    private bool _processing;

    public event ProcessingDoneDelegate? OnProcessingDone;

    public bool Processing
    {
        get => _processing;
        set
        {
            _processing = value;
            if (!_processing)
                OnProcessingDone?.Invoke();
        }
    }

    protected ProcessingAction()
    {
        OnStateChange += HandleStateChanged;
    }

    private void HandleStateChanged(ActionState state)
    {
        if (state is ActionState.COMPLETED or ActionState.FAILED)
            Processing = false;
    }
        
    protected async Task SubmitWithProcessingAsync()
    {
        Processing = true;
        await SubmitAsync().ConfigureAwait(false);
    }
}
