/*
 * Gives IWindowsApplication implementations a do-nothing base. It never requires an upgrade, skips
 * migration and update checks, and leaves only log setup and start for subclasses to supply.
 */
using System.Threading.Tasks;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Debug;

namespace Stratus.WindowsClient.Application.Interfaces
{
    public abstract class BaseEmptyApplication : IWindowsApplication
    {
        public bool UpgradeRequired() => false;
        public abstract void SetupLog(LogLevel parsedLogLevel);
        public Task MigrateAsync() => Task.CompletedTask;
        /// <summary>
        /// The configuration comes back as null rather than as an empty object, so a subclass's
        /// StartAsync must not rely on receiving one.
        /// </summary>
        public Task<WindowsLogicConfiguration> CreateConfigurationAsync() => Task.FromResult<WindowsLogicConfiguration>(null);
        public Task<bool> CheckUpdateAvailableAsync(IVersionUpdateLogic updateLogic) => Task.FromResult(false);
        public abstract Task<int> StartAsync(WindowsLogicConfiguration windowsConfig);

        protected BaseEmptyApplication()
        {

        }
    }
}
