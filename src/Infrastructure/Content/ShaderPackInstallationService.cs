/*
 * Offers shader pack operations on the shaderpacks folder through a PackInstaller created without
 * a CurseForge client, so Modrinth is the only catalogue. Each installer result is converted into
 * the shader types by ToSummary.
 */
using NovaLauncher.Application.Interfaces;
using NovaLauncher.Application.Models;
using NovaLauncher.Domain.Entities;
using NovaLauncher.Infrastructure.Downloads;

namespace NovaLauncher.Infrastructure.Content;

/// <summary>
/// Shader packs from Modrinth in {GameDirectory}/shaderpacks, recorded in installed-shaderpacks.json.
/// </summary>
public sealed class ShaderPackInstallationService(
    IModrinthClient modrinthClient,
    DownloadQueueService downloadQueue) : IShaderPackInstallationService
{
    /// <summary>
    /// Because CurseForge is null here, records that carry only CurseForge ids are skipped by
    /// update checks and cannot be updated.
    /// </summary>
    private readonly PackInstaller _installer = new(modrinthClient, null, downloadQueue, "shaderpacks", "installed-shaderpacks.json");

    public async Task<IReadOnlyList<InstalledShaderPackSummary>> GetInstalledShaderPacksAsync(
        MinecraftInstance instance,
        CancellationToken cancellationToken = default) =>
        (await _installer.ListAsync(instance, cancellationToken).ConfigureAwait(false)).Select(ToSummary).ToList();

    /// <summary>
    /// The recorded Modrinth version id is reported as the current version and the newest
    /// compatible Modrinth version as the latest.
    /// </summary>
    public async Task<IReadOnlyList<InstalledShaderPackUpdateSummary>> CheckForUpdatesAsync(
        MinecraftInstance instance,
        CancellationToken cancellationToken = default) =>
        (await _installer.CheckAsync(instance, cancellationToken).ConfigureAwait(false))
            .Select(update => new InstalledShaderPackUpdateSummary(update.Pack.FileName, update.Pack.ModrinthVersionId, update.LatestId, update.LatestNumber))
            .ToList();

    public async Task<ShaderPackInstallResult> UpdateAsync(
        MinecraftInstance instance,
        string fileName,
        IProgress<InstallProgress> progress,
        CancellationToken cancellationToken = default) =>
        new(ToSummary(await _installer.UpdateAsync(instance, fileName, progress, cancellationToken).ConfigureAwait(false)));

    public async Task<IReadOnlyList<ShaderPackInstallResult>> UpdateAllAsync(
        MinecraftInstance instance,
        IProgress<InstallProgress> progress,
        CancellationToken cancellationToken = default) =>
        (await _installer.UpdateAllAsync(instance, progress, cancellationToken).ConfigureAwait(false)).Select(pack => new ShaderPackInstallResult(ToSummary(pack))).ToList();

    /// <summary>
    /// The returned summary's FilePath is the location in shaderpacks where the downloaded file was
    /// placed.
    /// </summary>
    public async Task<ShaderPackInstallResult> InstallFromModrinthAsync(
        MinecraftInstance instance,
        string slug,
        IProgress<InstallProgress> progress,
        CancellationToken cancellationToken = default) =>
        new(ToSummary(await _installer.InstallFromModrinthAsync(instance, slug, progress, cancellationToken).ConfigureAwait(false)));

    /// <summary>
    /// Copies the name, version, file and Modrinth ids; the CurseForge fields are dropped.
    /// Untracked entries come through with an empty version and null ids.
    /// </summary>
    private static InstalledShaderPackSummary ToSummary(InstalledResourcePackSummary pack) =>
        new(pack.Name, pack.VersionNumber, pack.FileName, pack.FilePath, pack.ModrinthProjectId, pack.ModrinthVersionId);
}
