/*
 * Starts a copy of the running launcher executable as a separate process that applies a downloaded
 * update, then shuts the running WPF application down. It checks that the current executable and
 * its folder exist. It copies the executable into a fresh folder under the app data root, so the
 * copy, not the installed file, is what runs. Package, install, backup, log and health-file paths
 * plus the version are passed through LauncherUpdateApplicator.CreateApplyArguments. It returns
 * false without shutting down when a path is missing or the process fails to start.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.Extensions.Logging;
using NovaLauncher.Application.Interfaces;
using NovaLauncher.Application.Models;
using NovaLauncher.Infrastructure.Updates;

namespace NovaLauncher.App.Services;

public sealed class LauncherSelfUpdateService(
    IAppDataService appDataService,
    ILogger<LauncherSelfUpdateService> logger)
{
    public async Task<bool> LaunchApplyHostAsync(
        LauncherUpdateManifest manifest,
        string packagePath,
        CancellationToken cancellationToken = default)
    {
        // ProcessPath can be null, and the file is checked so the copy below has a source.
        string? currentExecutablePath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(currentExecutablePath) || !File.Exists(currentExecutablePath))
        {
            logger.LogWarning("Cannot apply launcher update because the current executable path was not available.");
            return false;
        }

        string? installDirectory = Path.GetDirectoryName(currentExecutablePath);
        if (string.IsNullOrWhiteSpace(installDirectory))
        {
            logger.LogWarning("Cannot apply launcher update because the install directory was not available.");
            return false;
        }

        // A new GUID in "N" format (32 hex digits, no hyphens) gives each apply run its own
        // folder, so earlier runs never collide with this one.
        string applyRunDirectory = Path.Combine(
            appDataService.Paths.RootDirectory,
            "updates",
            "apply-host",
            Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(applyRunDirectory);
        string temporaryExecutablePath = Path.Combine(applyRunDirectory, Path.GetFileName(currentExecutablePath));
        File.Copy(currentExecutablePath, temporaryExecutablePath, overwrite: true);

        // The folder name is the UTC timestamp plus the sanitized version, so version "1.2/beta"
        // becomes "1.2_beta". The folder is only named here and is passed on in the arguments.
        string backupDirectory = Path.Combine(
            appDataService.Paths.RootDirectory,
            "updates",
            "backups",
            $"{DateTimeOffset.UtcNow:yyyyMMddHHmmss}-{SanitizeFileName(manifest.Version)}");
        string logPath = Path.Combine(appDataService.Paths.LogsDirectory, "torbeto-updater.log");
        string startupHealthFile = Path.Combine(appDataService.Paths.RootDirectory, "updates", "startup-health.txt");

        // CreateNoWindow and the hidden style keep the apply process without a visible console;
        // CreateNoWindow only takes effect because UseShellExecute is false.
        var startInfo = new ProcessStartInfo
        {
            FileName = temporaryExecutablePath,
            WorkingDirectory = installDirectory,
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        };

        foreach (string argument in LauncherUpdateApplicator.CreateApplyArguments(
            Environment.ProcessId,
            packagePath,
            currentExecutablePath,
            installDirectory,
            backupDirectory,
            logPath,
            manifest.Version,
            startupHealthFile))
        {
            // ArgumentList quotes each entry separately, so paths containing spaces reach the new
            // process intact.
            startInfo.ArgumentList.Add(argument);
        }

        Process? process = Process.Start(startInfo);
        if (process is null)
        {
            logger.LogWarning("Could not start launcher update apply host.");
            return false;
        }

        logger.LogInformation(
            "Launcher update {Version} apply host started as process {ProcessId}.",
            manifest.Version,
            process.Id);

        // Shutdown runs on the UI thread through the dispatcher. Cancellation only stops this wait
        // with OperationCanceledException and does not withdraw the queued shutdown or the started
        // process.
        await System.Windows.Application.Current.Dispatcher.InvokeAsync(
            () => System.Windows.Application.Current.Shutdown()).Task.WaitAsync(cancellationToken).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Replaces each character that is not allowed in a file name with '_', one for one, so the
    /// length stays the same.
    /// </summary>
    private static string SanitizeFileName(string fileName)
    {
        char[] invalidCharacters = Path.GetInvalidFileNameChars();
        return string.Concat(fileName.Select(character =>
            invalidCharacters.Contains(character) ? '_' : character));
    }
}
