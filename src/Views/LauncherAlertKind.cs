/*
 * Tells error alerts apart from success alerts in launcher views.
 */
namespace NovaLauncher.App.Views;

public enum LauncherAlertKind
{
    Error,
    Success,
}
