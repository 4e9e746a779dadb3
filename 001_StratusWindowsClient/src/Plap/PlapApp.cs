/*
 * Starts the client's business logic and, in parallel, runs InstallOnReboot if the registry names
 * a reboot file that still exists on disk. Run hands that check to the thread pool without
 * awaiting it, then starts the business logic and, with blocking set, waits for its thread to end.
 */
using Shared.Client.App;
using Shared.Client.Logic.Factory;
using Stratus.WindowsClient.Resources;
using Stratus.WindowsClient.Updater;
using Stratus.WindowsClient.WindowsUtils.Registry;
using Microsoft.Win32;
using Shared.Debug;
using Shared.Extensions;

namespace Stratus.WindowsClient.Plap;

public class PlapApp : ApplicationContext
{
    public PlapApp(LogicFactory logicFactory) : base(logicFactory, false)
    {
        
    }

    public async Task Run(bool blocking = false)
    {
        _ = Task.Run(StartClientInstallation);
        await StartBusinessLogic();
        if (blocking)
            await WaitForBusinessLogicThreadAsync().ConfigureAwait(false);
    }

    private static void StartClientInstallation()
    {
        string mspLocation = RegistryManager.ReadRegValue(RegistryQueries.RegistryAutoUpdateRebootFileLocationQuery, RegistryView.Default);
        if (string.IsNullOrEmpty(mspLocation)) return;
        
        if(!File.Exists(mspLocation)) return;
            
        InstallOnReboot.Install();
                
        try
        {
            // Removing the file keeps the next start from installing again; a failed delete is
            // only logged.
            File.Delete(mspLocation);
        }
        catch (Exception e)
        {
            Log.Warn("could not remove reboot file with reason " + e.Message);
        }
    }
}
