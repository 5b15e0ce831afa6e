/*
 * Installs modpacks from CurseForge or Modrinth as launcher instances and moves an installed
 * modpack to another source version. It also tracks installs that have not finished, so they can
 * be resumed or discarded later. Long-running calls report through an InstallProgress sink and
 * accept a cancellation token.
 */
using NovaLauncher.Application.Models;

namespace NovaLauncher.Application.Interfaces;

public interface ICommunityModpackInstallationService
{
    /// <summary>
    /// A CurseForge project is addressed by its project id plus a title, while a Modrinth one is
    /// addressed by its slug alone.
    /// </summary>
    Task<CommunityModpackInstallResult> InstallFromCurseForgeAsync(
        string projectId,
        string projectTitle,
        IProgress<InstallProgress> progress,
        CancellationToken cancellationToken = default);

    Task<CommunityModpackInstallResult> InstallFromModrinthAsync(
        string slug,
        IProgress<InstallProgress> progress,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ModpackVersionOption>> GetAvailableVersionsAsync(
        Guid modpackId,
        CancellationToken cancellationToken = default);

    Task<ModpackVersionApplyResult> ApplyVersionAsync(
        Guid modpackId,
        string sourceVersionId,
        IProgress<InstallProgress> progress,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Pinning takes the modpack id, the same key used to list and apply versions.
    /// </summary>
    Task SetVersionPinnedAsync(Guid modpackId, bool isPinned, CancellationToken cancellationToken = default);

    /// <summary>
    /// This check is keyed by instance id, while resume and discard take a pending-install id
    /// instead.
    /// </summary>
    Task<bool> HasPendingInstallAsync(Guid instanceId, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<PendingModpackInstall>> GetPendingInstallsAsync(CancellationToken cancellationToken = default);

    Task<CommunityModpackInstallResult> ResumePendingInstallAsync(
        Guid pendingInstallId,
        IProgress<InstallProgress> progress,
        CancellationToken cancellationToken = default);

    Task DiscardPendingInstallAsync(Guid pendingInstallId, CancellationToken cancellationToken = default);
}
