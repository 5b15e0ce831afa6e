namespace NovaLauncher.App.Views;

public enum LauncherAlertKind
{
    /// <summary>
    /// Selects the style of a launcher alert.
    /// </summary>
    Error,
    Success,
}
