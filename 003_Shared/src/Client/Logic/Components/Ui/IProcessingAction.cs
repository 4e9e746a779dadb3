/*
 * Action that reports whether it is processing and signals when processing is done.
 */
namespace Shared.Client.Logic.Components.Ui;

public delegate void ProcessingDoneDelegate();

public interface IProcessingAction
{
    event ProcessingDoneDelegate OnProcessingDone;

    bool Processing { get; }
}
