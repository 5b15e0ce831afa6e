/*
 * Launcher preferences with defaults: language "en", theme HuTaoDark (the zero enum value), color
 * scheme "hutao", three scroll lines, first run not completed.
 */
namespace NovaLauncher.Application.Models;

public sealed record LauncherSettings
{
    public string Language { get; init; } = "en";

    public LauncherThemeMode ThemeMode { get; init; }

    public string ColorScheme { get; init; } = "hutao";

    public int ModLibraryScrollLines { get; init; } = 3;

    public bool HasCompletedFirstRun { get; init; }

    public DateTimeOffset? FirstRunCompletedAt { get; init; }
}
