/*
 * Base for application modes that run without a UI. It writes logs to a file under the program
 * data folder, reports that an upgrade is needed, and runs system-scope migration, leaving
 * configuration and start to subclasses.
 */
using System.Threading.Tasks;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Debug;
using Shared.Debug.Interfaces;
using Stratus.WindowsClient.Application.Utility;
using Stratus.WindowsClient.Migration;
using Stratus.WindowsClient.Resources;

namespace Stratus.WindowsClient.Application.Interfaces
{
    public abstract class BaseHeadlessApplication : IWindowsApplication
    {
        public abstract Task<WindowsLogicConfiguration> CreateConfigurationAsync();

        public abstract Task<int> StartAsync(WindowsLogicConfiguration windowsConfig);

        public void SetupLog(LogLevel parsedLogLevel)
        {
            SetupServiceLog(parsedLogLevel, "service");
        }

        /// <summary>
        /// Static so other entry points can reuse it with their own basename. The level is set
        /// first, then replaced by the registry value when one can be read.
        /// </summary>
        public static void SetupServiceLog(LogLevel parsedLogLevel, string basename)
        {
            Log.Level = parsedLogLevel;
            string logPath = ProgramPaths.GetProgramDataPath("Evsatix");
            Log.Logger = new FileLog(logPath, basename);
            if (LogUtil.ReadLogLevelRegistry(out var regvalue))
            {
                Log.Level = regvalue;
            }
        }

        /// <summary>
        /// Unlike the empty base, this mode always reports that an upgrade is needed.
        /// </summary>
        public bool UpgradeRequired() => true;

        public Task MigrateAsync()
        {
            return MigrationShared.RunMigrationAsync(MigrateType.System);
        }

        public Task<bool> CheckUpdateAvailableAsync(IVersionUpdateLogic windowsConfig) => Task.FromResult(false);

        protected BaseHeadlessApplication()
        {
        }
    }
}
