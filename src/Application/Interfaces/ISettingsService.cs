/*
 * Loads and saves LauncherSettings; App reads them at start-up to decide whether to show the
 * first-run window.
 */
using NovaLauncher.Application.Models;

namespace NovaLauncher.Application.Interfaces;

public interface ISettingsService
{
    Task<LauncherSettings> GetAsync(CancellationToken cancellationToken = default);

    Task SaveAsync(LauncherSettings settings, CancellationToken cancellationToken = default);
}
