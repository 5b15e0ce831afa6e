/*
 * Hides the application's main window and brings it back, running each call synchronously on the
 * WPF dispatcher thread.
 */
using System.Windows;

namespace NovaLauncher.App.Services;

public sealed class LauncherWindowService : ILauncherWindowService
{
    public void Hide()
    {
        // Invoke blocks the caller until the window call finishes on the UI thread.
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
            System.Windows.Application.Current.MainWindow?.Hide());
    }

    public void Show()
    {
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            var window = System.Windows.Application.Current.MainWindow;
            if (window is null)
            {
                return;
            }

            window.Show();
            // A minimized window is restored before Activate so that it comes to the front.
            if (window.WindowState == WindowState.Minimized)
            {
                window.WindowState = WindowState.Normal;
            }
            window.Activate();
        });
    }
}
