/*
 * Shows launcher alert windows for modpack installs, launcher updates and launcher crashes. Each
 * public method builds a localized title, heading and message and hands them to Show, which
 * creates a LauncherAlertWindow on the WPF UI thread. Calls from other threads are queued to the
 * dispatcher and return without waiting. Crash alerts are modal and the others are not. Only the
 * success alerts play a sound.
 */
using System.Globalization;
using NovaLauncher.App.Localization;
using NovaLauncher.App.Views;

namespace NovaLauncher.App.Services;

public sealed class LauncherNotificationService(ILocalizationService localizationService) : ILauncherNotificationService
{
    public void ShowModpackInstallFailure(string modpackName, string errorMessage, bool canResume = false)
    {
        // The resumable variant is chosen by canResume. Failure alerts use the default Error kind
        // and play no sound.
        Show(
            Text("ModpackInstallFailureTitle"),
            Format("ModpackInstallFailureHeadingFormat", modpackName),
            Format(
                canResume ? "ModpackInstallFailureResumableMessageFormat" : "ModpackInstallFailureMessageFormat",
                errorMessage),
            playSound: false);
    }

    public void ShowModpackInstallSuccess(string modpackName, string instanceName)
    {
        Show(
            Text("ModpackInstallSuccessTitle"),
            Format("ModpackInstallSuccessHeadingFormat", modpackName),
            Format("ModpackInstallSuccessMessageFormat", instanceName),
            kind: LauncherAlertKind.Success,
            playSound: true);
    }

    public void ShowLauncherUpdateSuccess(string previousVersion, string version, string releaseNotes)
    {
        // A blank previous version gets a localized fallback so the message never shows an empty
        // slot.
        string normalizedPreviousVersion = string.IsNullOrWhiteSpace(previousVersion)
            ? Text("LauncherUpdatePreviousVersionFallback")
            : previousVersion;
        // Release notes are trimmed, and blank notes are replaced by a localized placeholder.
        string normalizedReleaseNotes = string.IsNullOrWhiteSpace(releaseNotes)
            ? Text("LauncherUpdateNoReleaseNotes")
            : releaseNotes.Trim();

        Show(
            Text("LauncherUpdateSuccessTitle"),
            Format("LauncherUpdateSuccessHeadingFormat", version),
            Format("LauncherUpdateSuccessMessageFormat", normalizedPreviousVersion, version, normalizedReleaseNotes),
            kind: LauncherAlertKind.Success,
            playSound: true);
    }

    /// <summary>
    /// The crash alert is the only modal one; on the UI thread ShowDialog blocks until the window
    /// is closed.
    /// </summary>
    public void ShowLauncherCrash(string errorMessage)
    {
        Show(
            Text("LauncherCrashTitle"),
            Text("LauncherCrashHeading"),
            Format("LauncherCrashMessageFormat", errorMessage),
            modal: true);
    }

    private static void Show(
        string title,
        string heading,
        string message,
        bool modal = false,
        LauncherAlertKind kind = LauncherAlertKind.Error,
        bool playSound = false)
    {
        System.Windows.Application? application = System.Windows.Application.Current;
        // Without a running WPF application there is no dispatcher or window host, so the alert is
        // silently dropped.
        if (application is null)
        {
            return;
        }

        // On the UI thread the window is shown synchronously; a modal dialog therefore blocks this
        // caller.
        if (application.Dispatcher.CheckAccess())
        {
            ShowOnDispatcher();
        }
        else
        {
            // BeginInvoke queues the work and returns at once, so background callers never wait,
            // even for the modal crash alert.
            application.Dispatcher.BeginInvoke(ShowOnDispatcher);
        }

        void ShowOnDispatcher()
        {
            if (playSound)
            {
                // A sound that cannot play is ignored so the window is still shown.
                try
                {
                    System.Media.SystemSounds.Asterisk.Play();
                }
                catch (InvalidOperationException)
                {
                }
            }

            var window = new LauncherAlertWindow(title, heading, message, kind);
            if (modal)
            {
                window.ShowDialog();
            }
            else
            {
                window.Show();
                // Activate brings the non-modal window to the foreground, because Show alone may
                // leave it behind other windows.
                window.Activate();
            }
        }
    }

    private string Text(string key) => localizationService.GetString(key);

    private string Format(string key, params object[] arguments) =>
        string.Format(CultureInfo.CurrentCulture, Text(key), arguments);
}
