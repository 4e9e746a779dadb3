/*
 * Copies the user's roaming configuration files from a legacy folder whose name starts with
 * Evsatix_SDP_Service_Url_ into the location the running executable resolves for its per-user
 * roaming config. Afterwards it removes the legacy folder non-recursively. The work runs as a
 * single background task, and it stops with a log line, without copying anything, whenever the
 * target already exists or there is no legacy data to copy.
 */
using Shared.Debug;
using Shared.Utility;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Stratus.WindowsClient.Migration.Files
{
    internal class MigrateSingleExecutableConfigPath : MigrationTemplate
    {
        public MigrateSingleExecutableConfigPath() : base(1) { }

        public override IEnumerable<Task> MigrationApplication()
        {
            return new List<Task>
            {
                Task.Run(MoveConfigFileToSingleExecutablePath)
            };
        }

        #region Helpers

        /// <summary>
        /// Returns the path of the per-user config file; if opening the configuration throws
        /// ConfigurationException, the file name carried by that exception is used instead.
        /// </summary>
        private static string GetDefaultExeConfigPath(ConfigurationUserLevel userLevel)
        {
            try
            {
                var configuration = ConfigurationManager.OpenExeConfiguration(userLevel);

                return configuration.FilePath;
            }
            catch (ConfigurationException configurationException)
            {
                return configurationException.Filename;
            }
        }

        #endregion

        private static void MoveConfigFileToSingleExecutablePath()
        {
            Log.Debug("Migrating Evsatix config from the old one to single executable one.");

            var currentConfigPath = GetDefaultExeConfigPath(ConfigurationUserLevel.PerUserRoaming);
            Log.Debug("Config file: " + currentConfigPath);
            var directoryToMigrateTo = (new DirectoryInfo(currentConfigPath).Parent)?.Parent;
            if (directoryToMigrateTo == null)
            {
                Log.Error($"Invalid config file path '{currentConfigPath}'");
                return;
            }

            // An existing target is left untouched, so once it exists, later runs do nothing.
            if (Directory.Exists(directoryToMigrateTo.FullName))
            {
                Log.Debug("Configuration already exists, skipping migration");
                return;
            }

            // The legacy folder is searched for beside the target, in the target's parent, and the
            // first directory with the prefix is used.
            var userConfigPath = directoryToMigrateTo.Parent?.GetDirectories().FirstOrDefault(directory => directory.Name.StartsWith("Evsatix_SDP_Service_Url_")); ;
            if (userConfigPath is not { Exists: true })
            {
                Log.Debug("Nothing to migrate.");
                return;
            }

            var destinationFolderPath = directoryToMigrateTo.FullName;

            List<DirectoryInfo> fileList;
            try
            {
                Log.Debug("Find migration directories");
                // This list is only used to detect an empty legacy folder. A
                // DirectoryNotFoundException returns silently, while argument and access errors
                // are logged as warnings.
                fileList = new List<DirectoryInfo>(userConfigPath.GetDirectories());
            }
            catch (DirectoryNotFoundException)
            {
                // Fail here as we are moving from an older installer
                return;
            }
            catch (Exception exc) when (exc is ArgumentException or UnauthorizedAccessException)
            {
                Log.Warn($"Unable to retrieve directories during migration. '{exc.Message}'");
                return;
            }

            if (fileList.Count == 0)
            {
                Log.Debug("No directories to migrate found");
                return;
            }



            var versions = userConfigPath.GetDirectories();

            // Filesystem.GetMaxVersionInDirs picks from the legacy folder's subdirectories, and
            // null means that none qualified.
            var newestVersionDir = Filesystem.GetMaxVersionInDirs(versions);

            if (newestVersionDir == null)
            {
                Log.Debug("Unable to migrate client configuration - no version folder found");
                return;
            }

            // The copy source is the parent of the selected directory, not the directory itself.
            // After copying, the legacy folder is removed with recursive set to false.
            var sourceFolder = newestVersionDir.Parent?.FullName;
            if (string.IsNullOrEmpty(sourceFolder))
            {
                Log.Debug("Unable to migrate client configuration - invalid version directory ");
                return;
            }


            // Migrate last version
            Filesystem.CopyFiles(sourceFolder, destinationFolderPath);

            // Delete old version
            Filesystem.RemoveFolder(userConfigPath.FullName, recursive: false);
        }
    }

}
