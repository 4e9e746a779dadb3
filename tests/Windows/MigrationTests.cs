/*
 * Checks that the application migration copies a settings folder from an older per-user location
 * into the current one and records migration number one. A second run after the copy is deleted
 * must copy nothing, so the migration happens only once. The test points XDG_CONFIG_HOME and
 * XDG_DATA_HOME into a temporary home, then restores them and deletes that home in finally.
 */
using System.Configuration;
using Stratus.WindowsClient.Migration;
using Xunit;

namespace Tests.Windows;

public class MigrationTests
{
    [Fact]
    public async Task OldSettingsFolderIsCopiedOnceAndMigrationOneRecorded()
    {
        // On Linux the user folders behind the settings (ApplicationData, LocalApplicationData) are
        // XDG_CONFIG_HOME and XDG_DATA_HOME: both point into a folder of this test's own.
        var home = Directory.CreateTempSubdirectory().FullName;
        var saved = (Environment.GetEnvironmentVariable("XDG_CONFIG_HOME"), Environment.GetEnvironmentVariable("XDG_DATA_HOME"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(home, "config")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(home, "data")).FullName);
        try
        {
            // The roaming config path is read only after the variables are set. The folder holding
            // user.config sits under newPlace, which holds one subfolder per version.
            var configFile = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoaming).FilePath;
            Assert.StartsWith(home, configFile); // the paths are fixed once a process: never the real folders
            var newPlace = new FileInfo(configFile).Directory!.Parent!;
            var old = Directory.CreateDirectory(Path.Combine(newPlace.Parent!.FullName, "Evsatix_SDP_Service_Url_old", "5.1.0.0"));
            File.WriteAllText(Path.Combine(old.FullName, "user.config"), "<configuration />");

            await MigrationShared.RunMigrationAsync(MigrateType.Application);
            Assert.Equal("<configuration />", File.ReadAllText(Path.Combine(newPlace.FullName, "5.1.0.0", "user.config")));
            // The record of migration one is looked for in the roaming-and-local config as a value
            // of 1.
            Assert.Contains("<value>1</value>", File.ReadAllText(ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal).FilePath));

            // With the copy deleted, a second run must leave the folder absent, because migration
            // one is already recorded.
            Directory.Delete(newPlace.FullName, true);
            await MigrationShared.RunMigrationAsync(MigrateType.Application);
            Assert.False(Directory.Exists(newPlace.FullName));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", saved.Item1);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", saved.Item2);
            Directory.Delete(home, true);
        }
    }
}
