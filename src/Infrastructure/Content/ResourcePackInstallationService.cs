/*
 * Exposes resource pack operations by forwarding each call to one PackInstaller bound to the
 * resourcepacks folder and its records file, with both Modrinth and CurseForge available. The
 * installer's records come back unchanged, wrapped in the interface's result types, and update
 * checks are projected into InstalledResourcePackUpdateSummary.
 */
using NovaLauncher.Application.Interfaces;
using NovaLauncher.Application.Models;
using NovaLauncher.Domain.Entities;
using NovaLauncher.Infrastructure.Downloads;

namespace NovaLauncher.Infrastructure.Content;

/// <summary>
/// Resource packs from Modrinth and CurseForge in {GameDirectory}/resourcepacks, recorded in installed-resourcepacks.json.
/// </summary>
public sealed class ResourcePackInstallationService(
    IModrinthClient modrinthClient,
    ICurseForgeClient curseForgeClient,
    DownloadQueueService downloadQueue) : IResourcePackInstallationService
{
    /// <summary>
    /// The field is initialized once per service, so every call shares this installer and its lock.
    /// Resource pack operations therefore run one at a time across all game instances.
    /// </summary>
    private readonly PackInstaller _installer = new(modrinthClient, curseForgeClient, downloadQueue, "resourcepacks", "installed-resourcepacks.json");

    public async Task<IReadOnlyList<InstalledResourcePackSummary>> GetInstalledResourcePacksAsync(
        MinecraftInstance instance,
        CancellationToken cancellationToken = default) =>
        await _installer.ListAsync(instance, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Each update carries the pack's file name, its recorded Modrinth version id (null for a
    /// CurseForge record), and the latest id and version text found by the installer.
    /// </summary>
    public async Task<IReadOnlyList<InstalledResourcePackUpdateSummary>> CheckForUpdatesAsync(
        MinecraftInstance instance,
        CancellationToken cancellationToken = default) =>
        (await _installer.CheckAsync(instance, cancellationToken).ConfigureAwait(false))
            .Select(update => new InstalledResourcePackUpdateSummary(update.Pack.FileName, update.Pack.ModrinthVersionId, update.LatestId, update.LatestNumber))
            .ToList();

    public async Task<ResourcePackInstallResult> UpdateAsync(
        MinecraftInstance instance,
        string fileName,
        IProgress<InstallProgress> progress,
        CancellationToken cancellationToken = default) =>
        new(await _installer.UpdateAsync(instance, fileName, progress, cancellationToken).ConfigureAwait(false));

    /// <summary>
    /// Packs are updated one after another. The list holds only the packs that were reinstalled, in
    /// the installer's order.
    /// </summary>
    public async Task<IReadOnlyList<ResourcePackInstallResult>> UpdateAllAsync(
        MinecraftInstance instance,
        IProgress<InstallProgress> progress,
        CancellationToken cancellationToken = default) =>
        (await _installer.UpdateAllAsync(instance, progress, cancellationToken).ConfigureAwait(false)).Select(pack => new ResourcePackInstallResult(pack)).ToList();

    public async Task<ResourcePackInstallResult> InstallFromCurseForgeAsync(
        MinecraftInstance instance,
        string projectId,
        string title,
        IProgress<InstallProgress> progress,
        CancellationToken cancellationToken = default) =>
        new(await _installer.InstallFromCurseForgeAsync(instance, projectId, title, progress, cancellationToken).ConfigureAwait(false));

    public async Task<ResourcePackInstallResult> InstallFromModrinthAsync(
        MinecraftInstance instance,
        string slug,
        IProgress<InstallProgress> progress,
        CancellationToken cancellationToken = default) =>
        new(await _installer.InstallFromModrinthAsync(instance, slug, progress, cancellationToken).ConfigureAwait(false));
}
