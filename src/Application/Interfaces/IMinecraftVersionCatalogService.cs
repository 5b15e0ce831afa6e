/*
 * Lists Minecraft versions to choose from, with a flag that decides whether snapshots are
 * included.
 */
using NovaLauncher.Application.Models;

namespace NovaLauncher.Application.Interfaces;

public interface IMinecraftVersionCatalogService
{
    Task<IReadOnlyList<MinecraftVersionOption>> GetVersionsAsync(
        bool includeSnapshots,
        CancellationToken cancellationToken = default);
}
