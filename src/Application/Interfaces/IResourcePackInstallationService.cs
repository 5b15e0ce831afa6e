/*
 * Lists, checks, updates and installs resource packs for an instance, from CurseForge or Modrinth.
 * Installed packs are named by file name rather than by id. Long-running calls report
 * InstallProgress and accept a cancellation token.
 */
using NovaLauncher.Application.Models;
using NovaLauncher.Domain.Entities;

namespace NovaLauncher.Application.Interfaces;

public interface IResourcePackInstallationService
{
    Task<IReadOnlyList<InstalledResourcePackSummary>> GetInstalledResourcePacksAsync(
        MinecraftInstance instance,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<InstalledResourcePackUpdateSummary>> CheckForUpdatesAsync(
        MinecraftInstance instance,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// A single update names the pack by its file name inside the instance.
    /// </summary>
    Task<ResourcePackInstallResult> UpdateAsync(
        MinecraftInstance instance,
        string fileName,
        IProgress<InstallProgress> progress,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The bulk update returns a list of results instead of a single one.
    /// </summary>
    Task<IReadOnlyList<ResourcePackInstallResult>> UpdateAllAsync(
        MinecraftInstance instance,
        IProgress<InstallProgress> progress,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// CurseForge is addressed by project id and title, Modrinth by slug.
    /// </summary>
    Task<ResourcePackInstallResult> InstallFromCurseForgeAsync(
        MinecraftInstance instance,
        string projectId,
        string title,
        IProgress<InstallProgress> progress,
        CancellationToken cancellationToken = default);

    Task<ResourcePackInstallResult> InstallFromModrinthAsync(
        MinecraftInstance instance,
        string slug,
        IProgress<InstallProgress> progress,
        CancellationToken cancellationToken = default);
}
