using System.Globalization;

namespace NovaLauncher.Infrastructure.Updates;

/// <summary>
/// The apply host restarts the launcher with <see cref="ConfirmationFlag" /> after it replaced the
/// install folder, so the new build can confirm that it started.
/// </summary>
public static class LauncherUpdateHealth
{
    public const string ConfirmationFlag = "--update-confirmation";

    public static bool IsUpdateConfirmationLaunch(IReadOnlyList<string> startupArguments) =>
        startupArguments.Any(argument => string.Equals(argument, ConfirmationFlag, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Writes the health file the apply host waits for; without it the host rolls the update back.
    /// </summary>
    public static void MarkHealthy(string healthFile)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(healthFile))!);
        File.WriteAllText(healthFile, DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
    }
}
