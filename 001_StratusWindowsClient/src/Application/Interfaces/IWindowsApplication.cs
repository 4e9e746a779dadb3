/*
 * Contract for a runnable client mode, covering log setup, upgrade and migration, configuration,
 * update checks, and a start that returns an int exit code.
 */
using Shared.Client.Logic.Components.AutoUpdate;
using System.Threading.Tasks;
using Shared.Debug;

namespace Stratus.WindowsClient.Application.Interfaces
{
    public interface IWindowsApplication
    {
        void SetupLog(LogLevel parsedLogLevel);
        bool UpgradeRequired();
        Task MigrateAsync();
        Task<WindowsLogicConfiguration> CreateConfigurationAsync();
        Task<bool> CheckUpdateAvailableAsync(IVersionUpdateLogic updateLogic);
        Task<int> StartAsync(WindowsLogicConfiguration windowsConfig);

        /// <summary>
        /// The default implementation returns ExitCodes.Success (0), and implementers can override
        /// it.
        /// </summary>
        int CheckRequirements(WindowsLogicConfiguration configuration)
        {
            return Resources.ExitCodes.Success;
        }
    }
}
