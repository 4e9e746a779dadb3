/*
 * Migration contract: a numbered step that runs for application or system scope, exposing shared,
 * system and application task sequences.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Stratus.WindowsClient.Migration
{
    public enum MigrateType
    {
        Application,
        System
    }

    public interface IMigration
    {
        int Id { get; }
        Task MigrateAsync(MigrateType migrateType);
        IEnumerable<Task> MigrationShared();
        IEnumerable<Task> MigrationSystem();
        IEnumerable<Task> MigrationApplication();
    }
}
