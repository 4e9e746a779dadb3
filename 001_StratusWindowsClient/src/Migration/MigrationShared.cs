/*
 * Applies the registered migrations in list order, skips any whose Id is at or below the stored
 * last migration, and records the Id of the last one applied.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Shared.Debug;
using Stratus.WindowsClient.Migration.Files;
using Stratus.WindowsClient.SettingsManagement;

namespace Stratus.WindowsClient.Migration
{
    public static class MigrationShared
    {
        private static readonly List<MigrationTemplate> Migrations = new()
        {
            new MigrateSingleExecutableConfigPath()
        };

        public static async Task RunMigrationAsync(MigrateType type)
        {
            await RunMigrationAsync(
                SettingsManager.LastMigration,
                migration => migration.MigrateAsync(type),
                lastRun => SettingsManager.LastMigration = lastRun).ConfigureAwait(false);
        }

        /// <summary>
        /// If a migration throws, the exception propagates before storeRun is called, so the stored
        /// value stays unchanged and migrations already applied in that run apply again next time.
        /// For example, a stored 0 runs Id 1 and stores 1, while a stored 1 runs nothing and stores
        /// nothing.
        /// </summary>
        private static async Task RunMigrationAsync(int lastMigration, System.Func<MigrationTemplate, Task> runMigration, System.Action<int> storeRun)
        {
            var lastRun = -1;
            foreach (var migration in Migrations)
            {
                if (migration.Id <= lastMigration)
                {
                    continue;
                }

                Log.Info($"Apply migration file '{migration.Id}'");
                await runMigration(migration).ConfigureAwait(false);
                lastRun = migration.Id;
            }

            if (lastRun != -1)
            {
                storeRun(lastRun);
            }
        }
    }
}
