/*
 * Applies the theme mode and the color scheme as separate calls; App calls both before it shows
 * the first-run window.
 */
using NovaLauncher.Application.Models;

namespace NovaLauncher.Application.Interfaces;

public interface IThemeService
{
    Task ApplyThemeAsync(LauncherThemeMode themeMode, CancellationToken cancellationToken = default);

    Task ApplyColorSchemeAsync(string colorScheme, CancellationToken cancellationToken = default);
}
