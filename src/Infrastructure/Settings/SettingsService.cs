/*
 * Reads and writes the launcher settings as a single JSON file in the config directory, with the
 * file path fixed when the service is built. GetAsync falls back to default settings when the
 * store yields null and clamps the scroll-line count.
 */
using NovaLauncher.Application.Interfaces;
using NovaLauncher.Application.Models;
using NovaLauncher.Infrastructure.Files;

namespace NovaLauncher.Infrastructure.Settings;

/// <summary>
/// Keeps the launcher settings in settings.json in the config directory.
/// </summary>
public sealed class SettingsService(IAppDataService appDataService) : ISettingsService
{
    private readonly JsonFileStore<LauncherSettings> _store = new(Path.Combine(appDataService.Paths.ConfigDirectory, "settings.json"));

    public async Task<LauncherSettings> GetAsync(CancellationToken cancellationToken = default)
    {
        var settings = await _store.ReadAsync(cancellationToken).ConfigureAwait(false) ?? new LauncherSettings();
        // For example, a stored 0 reads back as 1 and 50 reads back as 20. SaveAsync writes the
        // value as given, without clamping.
        return settings with { ModLibraryScrollLines = Math.Clamp(settings.ModLibraryScrollLines, 1, 20) };
    }

    public Task SaveAsync(LauncherSettings settings, CancellationToken cancellationToken = default) =>
        _store.WriteAsync(settings, cancellationToken);
}
