/*
 * Lists the mod loader versions of one loader type that are compatible with a given Minecraft
 * version.
 */
using NovaLauncher.Application.Models;
using NovaLauncher.Domain.Enums;

namespace NovaLauncher.Application.Interfaces;

public interface IModLoaderCatalogService
{
    Task<IEnumerable<ModLoaderVersionOption>> GetCompatibleVersionsAsync(
        string minecraftVersion,
        LoaderType loaderType,
        CancellationToken cancellationToken = default);
}
