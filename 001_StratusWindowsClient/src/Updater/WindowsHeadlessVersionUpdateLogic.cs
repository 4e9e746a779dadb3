namespace Stratus.WindowsClient.Updater;

/// <summary>
/// Extract-mode service updater; the flag allows only one download or install in flight, and it is
/// released on success or error.
/// </summary>
public class WindowsHeadlessVersionUpdateLogic : WindowsServiceVersionUpdateLogic
{
    protected override string InstallerArgs => "/S /E /X"; // Let Shell know we are running as a service(/S), extract mode (/E) and clean installation (/X)
    private bool _installReady = true;

    protected override bool CanTriggerUpdate()
    {
        if (!_installReady)
        {
            return false;
        }
        
        // Claimed before the download starts so overlapping triggers return false until a callback
        // resets it.
        _installReady = false;

        return true;
    }
    
    protected override void OnUpdateError() => _installReady = true;
    
    protected override void OnUpdateSuccessfullyFinished() => _installReady = true;
}
