/*
 * Imports a modpack into an instance from an .mrpack or a CurseForge zip file and exports an
 * instance as .mrpack. It can also roll back an import and edit a modpack's metadata. Import and
 * export report InstallProgress and accept a cancellation token.
 */
using NovaLauncher.Application.Models;
using NovaLauncher.Domain.Entities;

namespace NovaLauncher.Application.Interfaces;

public interface IModpackService
{
    Task<IReadOnlyList<Modpack>> GetImportedModpacksAsync(
        Guid instanceId,
        CancellationToken cancellationToken = default);

    Task<ModpackImportResult> ImportMrpackAsync(
        string filePath,
        MinecraftInstance instance,
        IProgress<InstallProgress> progress,
        CancellationToken cancellationToken = default);

    Task<ModpackImportResult> ImportCurseForgeZipAsync(
        string filePath,
        MinecraftInstance instance,
        IProgress<InstallProgress> progress,
        CancellationToken cancellationToken = default);

    Task<ModpackExportResult> ExportMrpackAsync(
        MinecraftInstance instance,
        string outputPath,
        IProgress<InstallProgress> progress,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Rollback takes only the modpack id; no instance or progress sink is passed.
    /// </summary>
    Task<ModpackRollbackResult> RollbackImportAsync(Guid modpackId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Metadata edits come as one request object and return the updated Modpack.
    /// </summary>
    Task<Modpack> UpdateMetadataAsync(
        ModpackMetadataUpdateRequest request,
        CancellationToken cancellationToken = default);
}
