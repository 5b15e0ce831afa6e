/*
 * Reads the pending-update marker in app data after a launcher update and turns it into a
 * LauncherUpdateCompletion for the success notification. TryConsumeAsync acts only on a launch
 * that LauncherUpdateHealth recognizes as an update confirmation. It also needs the marker's
 * version to match the running version after NormalizeVersion. A matching marker is deleted once
 * read, so the notification is produced once, while a mismatched marker is left in place. Read,
 * access and JSON errors are logged and yield null.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using NovaLauncher.Application.Interfaces;
using NovaLauncher.Application.Models;
using NovaLauncher.Infrastructure.Updates;

namespace NovaLauncher.App.Services;

public sealed record LauncherUpdateCompletion(
    string PreviousVersion,
    string Version,
    string ReleaseNotes,
    string ReleaseNotesUrl);

public sealed class LauncherUpdateCompletionService(
    IAppDataService appDataService,
    ILogger<LauncherUpdateCompletionService> logger)
{
    /// <summary>
    /// Web defaults read camelCase JSON properties case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public async Task<LauncherUpdateCompletion?> TryConsumeAsync(
        IReadOnlyList<string> startupArguments,
        string currentVersion,
        CancellationToken cancellationToken = default)
    {
        if (!LauncherUpdateHealth.IsUpdateConfirmationLaunch(startupArguments))
        {
            return null;
        }

        string pendingPath = Path.Combine(appDataService.Paths.RootDirectory, "updates", "pending-update.json");
        if (!File.Exists(pendingPath))
        {
            return null;
        }

        try
        {
            PendingLauncherUpdate? pending;
            await using (FileStream stream = File.OpenRead(pendingPath))
            {
                pending = await JsonSerializer.DeserializeAsync<PendingLauncherUpdate>(
                    stream,
                    JsonOptions,
                    cancellationToken).ConfigureAwait(false);
            }

            // A null document or a version other than the running one means this launch is not the
            // update that wrote the marker.
            if (pending is null || !VersionsEqual(pending.Version, currentVersion))
            {
                logger.LogWarning(
                    "Ignored launcher update completion marker because pending version {PendingVersion} did not match current version {CurrentVersion}.",
                    pending?.Version ?? "unknown",
                    currentVersion);
                return null;
            }

            // The marker's CurrentVersion, the version before the update, fills PreviousVersion.
            var completion = new LauncherUpdateCompletion(
                pending.CurrentVersion,
                pending.Version,
                pending.ReleaseNotes,
                pending.ReleaseNotesUrl);
            // Deleting before returning keeps the notification from repeating; if the delete
            // throws IOException, the catch returns null and the marker stays for a later launch.
            File.Delete(pendingPath);
            logger.LogInformation(
                "Launcher update {Version} completed and its success notification is ready.",
                pending.Version);
            return completion;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            logger.LogWarning(exception, "Could not read the completed launcher update metadata.");
            return null;
        }
    }

    /// <summary>
    /// Normalized versions compare case-insensitively, so "V1.4.0" equals "1.4.0".
    /// </summary>
    private static bool VersionsEqual(string left, string right) =>
        NormalizeVersion(left).Equals(NormalizeVersion(right), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Example: " v1.4.0-beta+7 " trims to "v1.4.0-beta+7", loses the "v", then is cut at the first
    /// '-' or '+', at index 5, giving "1.4.0". Prerelease and build suffixes are therefore ignored.
    /// </summary>
    internal static string NormalizeVersion(string value)
    {
        string normalized = value.Trim();
        if (normalized.StartsWith('v') || normalized.StartsWith('V'))
        {
            normalized = normalized[1..];
        }

        int suffixIndex = normalized.IndexOfAny(['-', '+']);
        return suffixIndex < 0 ? normalized : normalized[..suffixIndex];
    }
}
