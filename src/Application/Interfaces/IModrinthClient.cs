using NovaLauncher.Application.Models;

namespace NovaLauncher.Application.Interfaces;

public interface IModrinthClient
{
    Task<ModrinthSearchResult> SearchProjectsAsync(
        ModrinthSearchRequest request,
        CancellationToken cancellationToken = default);

    Task<ModrinthProjectDetails> GetProjectAsync(string projectId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Every version of the project, newest first.
    /// </summary>
    Task<IReadOnlyList<ModrinthProjectVersion>> GetProjectVersionsAsync(
        string projectId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The versions for a Minecraft version and a loader ("fabric", "forge", "iris", "minecraft"
    /// for resource packs ...), newest first; a null filter is not applied.
    /// </summary>
    Task<IReadOnlyList<ModrinthProjectVersion>> GetProjectVersionsAsync(
        string projectId,
        string? minecraftVersion,
        string? loader,
        CancellationToken cancellationToken = default);

    Task<ModrinthProjectVersion> GetVersionAsync(string versionId, CancellationToken cancellationToken = default);
}
