namespace Stratus.WindowsClient.Updater;

/// <summary>
/// Once an install succeeds, this updater refuses every later update for the life of the process;
/// errors leave it free to retry.
/// </summary>
public class WindowsPlapVersionUpdateLogic : WindowsServiceVersionUpdateLogic
{
    protected override string InstallerArgs => "/S /L /X"; // Let Shell know we are running as a service(/S), no additional UI wanted (default mode) (/L) and clean installation (/X)

    private bool _waitingForReboot;

    // We want to avoid multiple installation attempts when the machine has
    // been updated but a reboot is still needed, causing an annoying loop
    protected override bool CanTriggerUpdate()
    {
        return !_waitingForReboot;
    }

    /// <summary>
    /// Intentionally empty: a failure leaves _waitingForReboot false, so the next trigger can try
    /// again.
    /// </summary>
    protected override void OnUpdateError()  {}

    protected override void OnUpdateSuccessfullyFinished() => _waitingForReboot = true;
}
