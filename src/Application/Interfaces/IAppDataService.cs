/*
 * Exposes the launcher's folder layout as one AppPaths value for other services.
 */
using NovaLauncher.Application.Models;

namespace NovaLauncher.Application.Interfaces;

public interface IAppDataService
{
    AppPaths Paths { get; }
}
