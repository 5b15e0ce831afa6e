using NovaLauncher.Application.Models;

namespace NovaLauncher.Application.Interfaces;

public interface IModrinthClient
{
    Task<ModrinthSearchResult> SearchProjectsAsync(ModrinthSearchRequest request, CancellationToken cancellationToken = default);

    Task<ModrinthProjectDetails> GetProjectAsync(string projectId, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ModrinthProjectVersion>> GetProjectVersionsAsync(string projectId, CancellationToken cancellationToken = default);
}
