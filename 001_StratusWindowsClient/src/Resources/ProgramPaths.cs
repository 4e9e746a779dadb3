/*
 * Builds the file-system and registry-derived locations the client uses: per-user settings live in
 * folders under the roaming application-data directory, shared data sits under the common
 * application-data directory, and the auto-start target is composed from an install directory read
 * from the registry. Most getters only combine paths and create nothing. GetLogsPath and
 * GetProgramDataPath also create their directory before returning it.
 */
using Microsoft.Win32;
using Shared.Debug;
using Shared.Utility;
using Stratus.WindowsClient.Resources;
using Stratus.WindowsClient.WindowsUtils.Registry;
using System;
using System.IO;

namespace Stratus.WindowsClient.Resources
{
    static class ProgramPaths
    {
        /// <summary>
        /// Evaluated once, when the class is first used, so a later change to the registry install
        /// directory is not seen until the process restarts.
        /// </summary>
        public static readonly string RegistryInstallLocation = $@"{GetRegistryInstallLocation()}\Ui\Evsatix SDP.exe";
        public static readonly string TempEvsaTixPath = Path.Combine(Path.GetTempPath(), "Evsatix");

        private static string GetRegistryInstallLocation()
            => WindowsUtils.Registry.RegistryManager.ReadRegValue(RegistryQueries.RegistryApplicationInstallationDirectory, RegistryView.Default);

        /// <summary>
        /// Used by Settings, ProfileConfigurations and RefreshTokens to read/write settings
        /// from the user's roaming appdata
        /// </summary>
        internal static string GetLocalConfigPath()
        {
            var roamingFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return Path.Combine(roamingFolderPath, "Evsatix");
        }

        public static string GetLocalProfilePath()
             => Path.Combine(GetLocalConfigPath(), "Profiles");

        public static string GetLocalServiceProfilePath()
            => Path.Combine(GetLocalConfigPath(), "ServiceProfiles");

        public static string GetLocalProfileConfigurationsPath()
            => Path.Combine(GetLocalConfigPath(), "ProfileConfigurations");

        public static string GetRefreshTokensPath()
            => Path.Combine(GetLocalConfigPath(), "RefreshTokens");

        public static string GetLogsPath()
        {
            var logsPath = Path.Combine(GetLocalConfigPath(), "Logs");
            // Created here, unlike the sibling folders, so the returned directory exists even on
            // first run.
            Filesystem.CreateDirectory(logsPath);
            return logsPath;
        }

        public static string GetScriptsPath()
            => Path.Combine(GetLocalConfigPath(), "Scripts");

        public static string GetProgramDataPath(string applicationName)
        {
            var programDataFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            var evsatixFolder = Path.Combine(programDataFolderPath, applicationName);

            // applicationName is used as the folder name as given, and the folder is created
            // before returning. ServiceSettingsManager.ScriptsPath relies on this for the parent
            // of its Scripts folder.
            Filesystem.CreateDirectory(evsatixFolder);

            return evsatixFolder;
        }
        
    }
}
