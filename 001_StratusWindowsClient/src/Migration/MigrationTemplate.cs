/*
 * Runs one numbered migration step: MigrateAsync picks the application or system task set by
 * MigrateType, always adds the shared set, and awaits everything with Task.WhenAll. Subclasses
 * override only the hooks they need, because each default returns an empty list.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Shared.Debug;

namespace Stratus.WindowsClient.Migration;

public abstract class MigrationTemplate : IMigration
{
    protected MigrationTemplate(int id) => Id = id;

    public int Id { get; }

    public async Task MigrateAsync(MigrateType migrateType)
    {
        SLog.Debug($"Starting migration tasks for '{Id}'");
        var tasks = new List<Task>();

        switch (migrateType)
        {
            case MigrateType.Application:
                tasks.AddRange(MigrationApplication());
                break;
            case MigrateType.System:
                tasks.AddRange(MigrationSystem());
                break;
            default:
                break;
        }

        // Shared tasks are added for every MigrateType, including values the switch ignores.
        tasks.AddRange(MigrationShared());

        await Task.WhenAll(tasks).ConfigureAwait(false);
    }

    public virtual IEnumerable<Task> MigrationShared()
    {
        return new List<Task>();
    }

    public virtual IEnumerable<Task> MigrationApplication()
    {
        return new List<Task>();
    }

    public virtual IEnumerable<Task> MigrationSystem()
    {
        return new List<Task>();
    }
}
