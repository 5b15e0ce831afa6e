/*
 * Installs and maintains the mods of an instance. Mods can come from a local file, CurseForge or
 * Modrinth. The service also checks for updates, updates one mod or all of them, and enables,
 * disables or removes a mod. Long-running steps report InstallProgress and accept a cancellation
 * token.
 */
using NovaLauncher.Application.Models;
using NovaLauncher.Domain.Entities;

namespace NovaLauncher.Application.Interfaces;

public interface IModInstallationService
{
    /// <summary>
    /// Listing is keyed by instance id, while the install and update calls take the whole
    /// MinecraftInstance.
    /// </summary>
    Task<IReadOnlyList<InstalledMod>> GetInstalledModsAsync(
        Guid instanceId,
        CancellationToken cancellationToken = default);

    Task<InstalledMod> InstallLocalFileAsync(
        MinecraftInstance instance,
        string filePath,
        IProgress<InstallProgress> progress,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<InstalledModUpdateSummary>> CheckForUpdatesAsync(
        MinecraftInstance instance,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// A single update names the mod by its installed-mod id; UpdateAllAsync needs only the
    /// instance.
    /// </summary>
    Task<InstalledMod> UpdateAsync(
        MinecraftInstance instance,
        Guid installedModId,
        IProgress<InstallProgress> progress,
        CancellationToken cancellationToken = default);

    Task<ModInstallResult> UpdateAllAsync(
        MinecraftInstance instance,
        IProgress<InstallProgress> progress,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Enable, disable and remove act on the installed mod's id alone, with no instance passed.
    /// </summary>
    Task SetEnabledAsync(Guid installedModId, bool enabled, CancellationToken cancellationToken = default);

    Task RemoveAsync(Guid installedModId, CancellationToken cancellationToken = default);

    /// <summary>
    /// CurseForge is addressed by project id and title, Modrinth by slug.
    /// </summary>
    Task<ModInstallResult> InstallFromCurseForgeAsync(
        MinecraftInstance instance,
        string projectId,
        string projectTitle,
        IProgress<InstallProgress> progress,
        CancellationToken cancellationToken = default);

    Task<ModInstallResult> InstallFromModrinthAsync(
        MinecraftInstance instance,
        string slug,
        IProgress<InstallProgress> progress,
        CancellationToken cancellationToken = default);
}
