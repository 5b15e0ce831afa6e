/*
 * Lists the worlds of an instance, imports a world from an archive, exports one to a destination
 * and deletes one. Existing worlds are named by folder name.
 */
using NovaLauncher.Application.Models;
using NovaLauncher.Domain.Entities;

namespace NovaLauncher.Application.Interfaces;

public interface IWorldManagerService
{
    Task<IReadOnlyList<InstalledWorldSummary>> GetWorldsAsync(
        MinecraftInstance instance,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Import and export report progress and accept cancellation, while delete takes no progress
    /// sink.
    /// </summary>
    Task<WorldImportResult> ImportWorldArchiveAsync(
        MinecraftInstance instance,
        string archivePath,
        IProgress<InstallProgress> progress,
        CancellationToken cancellationToken = default);

    Task<WorldExportResult> ExportWorldAsync(
        MinecraftInstance instance,
        string folderName,
        string destinationPath,
        IProgress<InstallProgress> progress,
        CancellationToken cancellationToken = default);

    Task DeleteWorldAsync(MinecraftInstance instance, string folderName, CancellationToken cancellationToken = default);
}
