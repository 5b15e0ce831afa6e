using NovaLauncher.Application.Models;
using NovaLauncher.Domain.Enums;

namespace NovaLauncher.Application.Interfaces;

/// <summary>
/// Every call throws InvalidOperationException when no CurseForge API key is set.
/// </summary>
public interface ICurseForgeClient
{
    Task<CurseForgeProjectSummary> GetProjectAsync(int modId, CancellationToken cancellationToken = default);

    /// <summary>
    /// One page of CurseForge projects (hits carry <see cref="CommunityProjectSource.CurseForge" />
    /// and the numeric id as ProjectId).
    /// </summary>
    Task<CommunityProjectSearchResult> SearchProjectsAsync(
        CommunityProjectSearchRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The project's files for a Minecraft version and loader, newest first; null filters are not applied.
    /// </summary>
    Task<IReadOnlyList<CurseForgeFile>> GetFilesAsync(
        int modId,
        string? minecraftVersion = null,
        LoaderType? loader = null,
        CancellationToken cancellationToken = default);

    Task<CurseForgeFile> GetFileAsync(int modId, int fileId, CancellationToken cancellationToken = default);
}
