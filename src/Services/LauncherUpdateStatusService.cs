/*
 * Holds the state of a launcher-update status panel as observable properties and offers one method
 * per update stage. Each stage method picks localized title and message texts and progress
 * settings. Every public method goes through Dispatch, so property changes run on the WPF UI
 * thread, and then through Show, which sets all fields together and makes the panel visible.
 * Download progress turns byte counts into a percentage and megabyte figures, and non-blank
 * release notes are appended to the message.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using NovaLauncher.App.Localization;
using NovaLauncher.Application.Models;

namespace NovaLauncher.App.Services;

public sealed partial class LauncherUpdateStatusService : ObservableObject
{
    private readonly ILocalizationService _localizationService;

    /// <summary>
    /// The toolkit's source generator turns these fields into public properties that raise change
    /// notifications for bindings.
    /// </summary>
    [ObservableProperty] private bool isVisible;
    [ObservableProperty] private bool isError;
    [ObservableProperty] private bool isProgressVisible;
    [ObservableProperty] private bool isProgressIndeterminate;
    [ObservableProperty] private double progressPercent;
    [ObservableProperty] private string title = string.Empty;
    [ObservableProperty] private string message = string.Empty;

    public LauncherUpdateStatusService(ILocalizationService localizationService)
    {
        _localizationService = localizationService;
    }

    public void Hide()
    {
        // Only visibility changes, and the old text stays until the next Show overwrites it.
        Dispatch(() => IsVisible = false);
    }

    public void ShowChecking()
    {
        // Checking has no measurable amount, so the bar is shown indeterminate.
        Dispatch(() => Show(Text("LauncherUpdateCheckingTitle"), Text("LauncherUpdateCheckingMessage"), false, true, true));
    }

    public void ShowUpToDate(string currentVersion)
    {
        Dispatch(() => Show(Text("LauncherUpdateUpToDateTitle"), Format("LauncherUpdateUpToDateMessageFormat", currentVersion), false));
    }

    public void ShowUnavailable()
    {
        Dispatch(() => Show(Text("LauncherUpdateUnavailableTitle"), Text("LauncherUpdateUnavailableMessage"), true));
    }

    public void ShowAvailable(string version, string? releaseNotes = null)
    {
        Dispatch(() => Show(
            Format("LauncherUpdateAvailableTitleFormat", version),
            WithReleaseNotes(Format("LauncherUpdateDownloadingFormat", version), releaseNotes),
            false,
            true,
            true));
    }

    public void ReportDownload(string version, DownloadProgress progress, string? releaseNotes = null)
    {
        Dispatch(() =>
        {
            // A null or zero total leaves known false, so the percent stays 0 and the bar is
            // indeterminate.
            var total = progress.TotalBytes.GetValueOrDefault();
            var known = total > 0;
            // For example, 52,428,800 of 104,857,600 bytes gives 50, and Clamp caps the value at
            // 100 if the downloaded count exceeds the reported total.
            var percent = known ? Math.Clamp(progress.DownloadedBytes * 100d / total, 0, 100) : 0;
            // Converts bytes to binary megabytes, so 5,242,880 bytes is shown as 5.0.
            var downloadedMegabytes = progress.DownloadedBytes / 1024d / 1024d;
            var message = known
                ? Format("LauncherUpdateDownloadProgressFormat", version, downloadedMegabytes.ToString("0.0", CultureInfo.CurrentCulture), (total / 1024d / 1024d).ToString("0.0", CultureInfo.CurrentCulture))
                : Format("LauncherUpdateDownloadProgressUnknownFormat", version, downloadedMegabytes.ToString("0.0", CultureInfo.CurrentCulture));

            Show(Format("LauncherUpdateAvailableTitleFormat", version), WithReleaseNotes(message, releaseNotes), false, true, !known, percent);
        });
    }

    public void ShowDeferred(string version, string? releaseNotes = null)
    {
        Dispatch(() => Show(
            Format("LauncherUpdateAvailableTitleFormat", version),
            WithReleaseNotes(Format("LauncherUpdateDeferredFormat", version), releaseNotes),
            false));
    }

    public void ShowApplying(string version, string? releaseNotes = null)
    {
        // The bar is indeterminate here, so the value 100 only sets the stored percent.
        Dispatch(() => Show(
            Format("LauncherUpdateApplyingTitleFormat", version),
            WithReleaseNotes(Text("LauncherUpdateApplyingMessage"), releaseNotes),
            false,
            true,
            true,
            100));
    }

    public void ShowReady(string version, string? releaseNotes = null)
    {
        Dispatch(() => Show(
            Format("LauncherUpdateReadyTitleFormat", version),
            WithReleaseNotes(Text("LauncherUpdateReadyMessage"), releaseNotes),
            false));
    }

    public void ShowFailure()
    {
        Dispatch(() => Show(Text("LauncherUpdateFailedTitle"), Text("LauncherUpdateFailedMessage"), true));
    }

    public void ShowInsufficientSpaceFailure()
    {
        Dispatch(() => Show(Text("LauncherUpdateFailedTitle"), Text("LauncherUpdateNoDiskSpaceMessage"), true));
    }

    public void ShowApplyStartFailure()
    {
        Dispatch(() => Show(Text("LauncherUpdateFailedTitle"), Text("LauncherUpdateApplyStartFailedMessage"), true));
    }

    /// <summary>
    /// Every property is assigned on each call, which resets error and progress state left by the
    /// previous stage. IsVisible is set last so the panel appears with its new content already in
    /// place.
    /// </summary>
    private void Show(string title, string message, bool error, bool progressVisible = false, bool progressIndeterminate = false, double progressPercent = 0)
    {
        Title = title;
        Message = message;
        IsError = error;
        IsProgressVisible = progressVisible;
        IsProgressIndeterminate = progressIndeterminate;
        ProgressPercent = progressPercent;
        IsVisible = true;
    }

    private string Text(string key)
    {
        return _localizationService.GetString(key);
    }

    private string Format(string key, params object[] arguments)
    {
        // The localized string's placeholders must fit the supplied arguments, or string.Format
        // throws a FormatException.
        return string.Format(CultureInfo.CurrentCulture, Text(key), arguments);
    }

    private static string WithReleaseNotes(string message, string? releaseNotes)
    {
        // Null, empty or whitespace-only notes leave the message unchanged, and other notes are
        // trimmed before being added on a new line.
        return string.IsNullOrWhiteSpace(releaseNotes)
            ? message
            : message + Environment.NewLine + releaseNotes.Trim();
    }

    private static void Dispatch(Action action)
    {
        // Without a current Application or dispatcher, the action runs inline on the calling
        // thread.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
            return;
        }

        // BeginInvoke queues the update without blocking a background caller. Updates from one
        // thread are still applied in the order they were queued.
        dispatcher.BeginInvoke(action);
    }
}
