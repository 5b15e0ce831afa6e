/*
 * Lists the managed backups of an instance, creates a world backup with a reason, gives the backup
 * folder and restores a backup.
 */
using NovaLauncher.Application.Models;
using NovaLauncher.Domain.Entities;

namespace NovaLauncher.Application.Interfaces;

public interface IInstanceBackupService
{
    Task<IReadOnlyList<ManagedInstanceBackup>> GetManagedBackupsAsync(
        Guid instanceId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The result is nullable, so callers must handle the case where no backup was produced.
    /// </summary>
    Task<ManagedInstanceBackup?> CreateWorldBackupAsync(
        MinecraftInstance instance,
        string reason,
        CancellationToken cancellationToken = default);

    string GetBackupDirectory(Guid instanceId);

    Task RestoreManagedBackupAsync(
        ManagedInstanceBackup backup,
        MinecraftInstance instance,
        CancellationToken cancellationToken = default);
}
