using System.ComponentModel;
using System.Reflection;
using Microsoft.Extensions.Logging;
using NovaLauncher.Application.Interfaces;
using NovaLauncher.Application.Models;
using NovaLauncher.Infrastructure.Files;
using NovaLauncher.Infrastructure.Updates;

namespace NovaLauncher.App.Services;

/// <summary>
/// The launcher self-update: checks the feed, downloads a newer build, records it in
/// <c>updates/pending-update.json</c> and hands it to the apply host, showing each step on the
/// update banner.
/// </summary>
public sealed class LauncherUpdateService(
    LauncherUpdateFeedClient feedClient,
    LauncherUpdateStatusService status,
    LauncherSelfUpdateService selfUpdate,
    IAppDataService appDataService,
    ILogger<LauncherUpdateService> logger)
{
    /// <summary>
    /// The running build's informational version without its "+build" metadata.
    /// </summary>
    public static string CurrentVersion { get; } = ReadCurrentVersion();

    public string HealthFilePath => Path.Combine(UpdatesDirectory, "startup-health.txt");

    private string UpdatesDirectory => Path.Combine(appDataService.Paths.RootDirectory, "updates");

    /// <summary>
    /// The whole job, each step shown on the update banner; the apply host is started last and
    /// closes the launcher.
    /// </summary>
    public async Task CheckAndApplyAsync(CancellationToken cancellationToken = default)
    {
        if (!feedClient.HasFeed)
        {
            logger.LogInformation("No launcher update feed address is set; the update check is skipped.");
            return;
        }

        status.ShowChecking();
        LauncherUpdateManifest? manifest;
        try
        {
            manifest = await CheckAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            logger.LogWarning(exception, "Could not read the launcher update feed.");
            status.ShowUnavailable();
            return;
        }

        if (manifest is null)
        {
            status.ShowUpToDate(CurrentVersion);
            return;
        }

        status.ShowAvailable(manifest.Version, manifest.ReleaseNotes);
        string packagePath;
        try
        {
            packagePath = await DownloadAsync(
                manifest,
                new InlineProgress(progress => status.ReportDownload(manifest.Version, progress, manifest.ReleaseNotes)),
                cancellationToken).ConfigureAwait(false);
        }
        catch (IOException exception) when (LauncherUpdateFeedClient.IsDiskFull(exception))
        {
            logger.LogWarning(exception, "Not enough disk space for launcher update {Version}.", manifest.Version);
            status.ShowInsufficientSpaceFailure();
            return;
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            logger.LogWarning(exception, "Could not download launcher update {Version}.", manifest.Version);
            status.ShowFailure();
            return;
        }

        status.ShowReady(manifest.Version, manifest.ReleaseNotes);
        status.ShowApplying(manifest.Version, manifest.ReleaseNotes);
        bool started;
        try
        {
            started = await selfUpdate.LaunchApplyHostAsync(manifest, packagePath, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or Win32Exception)
        {
            logger.LogWarning(exception, "Could not start the launcher update apply host.");
            started = false;
        }

        if (!started)
        {
            status.ShowApplyStartFailure();
        }
    }

    /// <summary>
    /// Reads the feed; returns its manifest when it offers a newer version than the running one,
    /// null when the launcher is up to date. Feed errors are thrown.
    /// </summary>
    public async Task<LauncherUpdateManifest?> CheckAsync(CancellationToken cancellationToken = default)
    {
        var manifest = await feedClient.GetLatestAsync(cancellationToken).ConfigureAwait(false);
        if (!IsNewer(manifest.Version, CurrentVersion))
        {
            return null;
        }

        logger.LogInformation("Launcher update {Version} is available (running {CurrentVersion}).", manifest.Version, CurrentVersion);
        return manifest;
    }

    /// <summary>
    /// Downloads and verifies the package, then records the update in pending-update.json for the
    /// confirmation start of the new build; returns the package path for the apply host.
    /// </summary>
    public async Task<string> DownloadAsync(
        LauncherUpdateManifest manifest,
        IProgress<DownloadProgress>? progress,
        CancellationToken cancellationToken = default)
    {
        var packagePath = Path.Combine(UpdatesDirectory, "launcher-update.zip");
        await feedClient.DownloadPackageAsync(manifest, packagePath, progress, cancellationToken).ConfigureAwait(false);
        await new JsonFileStore<PendingLauncherUpdate>(Path.Combine(UpdatesDirectory, "pending-update.json")).WriteAsync(
            new PendingLauncherUpdate(manifest.Version, CurrentVersion, manifest.ReleaseNotes, manifest.ReleaseNotesUrl),
            cancellationToken).ConfigureAwait(false);
        return packagePath;
    }

    private static bool IsNewer(string feedVersion, string currentVersion)
    {
        var feed = LauncherUpdateCompletionService.NormalizeVersion(feedVersion);
        var current = LauncherUpdateCompletionService.NormalizeVersion(currentVersion);
        return Version.TryParse(feed, out var feedParsed) && Version.TryParse(current, out var currentParsed)
            ? feedParsed > currentParsed
            : !feed.Equals(current, StringComparison.OrdinalIgnoreCase);
    }

    private static string ReadCurrentVersion()
    {
        var assembly = typeof(LauncherUpdateService).Assembly;
        var version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? assembly.GetName().Version?.ToString()
            ?? "0.0.0";
        var metadataIndex = version.IndexOf('+');
        return metadataIndex < 0 ? version : version[..metadataIndex];
    }

    /// <summary>
    /// Reports on the downloading thread, so no report can arrive after the download ended.
    /// </summary>
    private sealed class InlineProgress(Action<DownloadProgress> report) : IProgress<DownloadProgress>
    {
        public void Report(DownloadProgress value) => report(value);
    }
}
