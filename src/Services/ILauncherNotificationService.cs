/*
 * Contract for user-facing notices about modpack installs, launcher updates and crashes. canResume
 * defaults to false when a failure is reported.
 */
namespace NovaLauncher.App.Services;

public interface ILauncherNotificationService
{
    void ShowModpackInstallSuccess(string modpackName, string instanceName);
    void ShowLauncherUpdateSuccess(string? previousVersion, string version, string? releaseNotes);
    void ShowModpackInstallFailure(string modpackName, string errorMessage, bool canResume = false);
    void ShowLauncherCrash(string errorMessage);
}
