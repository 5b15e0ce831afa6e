using System.Windows;
using System.Windows.Input;
using NovaLauncher.App.Themes;

namespace NovaLauncher.App.Views;

/// <summary>
/// Alert shown by LauncherNotificationService, modal or not; OK or Escape closes it.
/// </summary>
public partial class LauncherAlertWindow : Window
{
    public LauncherAlertWindow(string title, string heading, string message, LauncherAlertKind kind)
    {
        InitializeComponent();
        Title = title;
        HeadingText.Text = heading;
        MessageText.Text = message;
        HeadingBorder.SetResourceReference(
            System.Windows.Controls.Border.BackgroundProperty,
            kind == LauncherAlertKind.Success ? "SuccessSoftBrush" : "DangerSoftBrush");
        SourceInitialized += (_, _) => WindowTitleBarService.Apply(this);
    }

    private void OnOkClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            Close();
        }
    }
}
