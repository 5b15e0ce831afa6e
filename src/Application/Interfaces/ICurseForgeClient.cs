using NovaLauncher.Application.Models;

namespace NovaLauncher.Application.Interfaces;

public interface ICurseForgeClient
{
    Task<CurseForgeProjectSummary> GetProjectAsync(int modId, CancellationToken cancellationToken = default);
}
