/*
 * Attaches to the hosting window on Loaded and detaches on Unloaded. Every button and mouse action
 * does nothing while no window is attached. The maximize glyph follows the window's StateChanged
 * events.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace NovaLauncher.App.Controls;

/// <summary>
/// Custom themed title bar replacing the native WPF caption.
///
/// Layout: [−] [□] [✕] controls at right.
/// Dragging anywhere on the empty bar area moves the window; double-clicking
/// toggles maximize. Right-clicking opens the standard system menu.
/// </summary>
public partial class ThemedWindowTitleBar : UserControl
{
    private Window? _window;

    public ThemedWindowTitleBar()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // GetWindow returns null when the control is not hosted in a Window; the bar then stays
        // inert.
        _window = Window.GetWindow(this);
        if (_window is null)
        {
            return;
        }

        _window.StateChanged += OnWindowStateChanged;
        UpdateMaximizeGlyph();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (_window is not null)
        {
            // Unhooks so the window no longer keeps a reference to this control after it is
            // unloaded.
            _window.StateChanged -= OnWindowStateChanged;
        }

        _window = null;
    }

    private void OnWindowStateChanged(object? sender, EventArgs e)
    {
        UpdateMaximizeGlyph();
    }

    private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (_window is null || e.ChangedButton != MouseButton.Left)
        {
            return;
        }

        // Double-click toggles maximize only if the window is resizable.
        if (e.ClickCount == 2 && _window.ResizeMode is ResizeMode.CanResize or ResizeMode.CanResizeWithGrip)
        {
            ToggleMaximize();
        }
        else
        {
            _window.DragMove();
        }
    }

    private void OnMouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_window is not null)
        {
            // Converts the click position to screen coordinates, which the system menu expects.
            SystemCommands.ShowSystemMenu(_window, PointToScreen(e.GetPosition(this)));
        }
    }

    private void OnMinimizeClick(object sender, RoutedEventArgs e)
    {
        if (_window is not null)
        {
            SystemCommands.MinimizeWindow(_window);
        }
    }

    private void OnMaximizeClick(object sender, RoutedEventArgs e)
    {
        ToggleMaximize();
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        if (_window is not null)
        {
            SystemCommands.CloseWindow(_window);
        }
    }

    /// <summary>
    /// Does not check ResizeMode, so the maximize button toggles even on non-resizable windows.
    /// </summary>
    private void ToggleMaximize()
    {
        if (_window is null)
        {
            return;
        }

        if (_window.WindowState == WindowState.Maximized)
        {
            SystemCommands.RestoreWindow(_window);
        }
        else
        {
            SystemCommands.MaximizeWindow(_window);
        }
    }

    /// <summary>
    /// With no attached window, the Maximize glyph is shown.
    /// </summary>
    private void UpdateMaximizeGlyph()
    {
        // E923 = Restore, E922 = Maximize
        MaximizeGlyph.Text = _window?.WindowState == WindowState.Maximized ? "\uE923" : "\uE922";
    }
}
