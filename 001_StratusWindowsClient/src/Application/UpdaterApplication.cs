/*
 * Runs the update service as a Windows service named "EvsatixUpdateService", logging through the
 * shared service log setup under the "updater" name and registering an Event Log source before
 * start.
 */
namespace Stratus.WindowsClient.Application;

using System.Diagnostics;
using System.Threading.Tasks;
using Shared.Client.Logic.Factory;
using Interfaces;
using Shared.Service.Interfaces;
using Updater.Service;

public class UpdaterApplication : BaseEmptyApplication
{
    public override void SetupLog(Shared.Debug.LogLevel parsedLogLevel)
    {
        BaseHeadlessApplication.SetupServiceLog(parsedLogLevel, "updater");
    }

    public override async Task<int> StartAsync(WindowsLogicConfiguration windowsConfig)
    {
        // Ensure the source exists before starting the service
        try
        {
            // If the source is missing it is created under the Application log; any failure here,
            // such as lacking rights, is swallowed so the service still starts.
            if (!System.Diagnostics.EventLog.SourceExists("EvsatixUpdateService"))
            {
                System.Diagnostics.EventLog.CreateEventSource("EvsatixUpdateService", "Application");
            }
            System.Diagnostics.EventLog.WriteEntry("EvsatixUpdateService", "Updater service initialized.", System.Diagnostics.EventLogEntryType.Information);
        }
        catch
        {
            // Ignore if permission is missing, hope the installer created it
        }

        // The service name matches the event source name used above.
        await Service.WindowsService.StartAsync(new UpdateService(), "EvsatixUpdateService");

        return 0;
    }
}
