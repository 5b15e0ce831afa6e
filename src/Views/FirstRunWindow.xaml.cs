using System.Windows;
using NovaLauncher.App.Themes;
using NovaLauncher.App.ViewModels;
using Serilog;

namespace NovaLauncher.App.Views;

public partial class FirstRunWindow : Window
{
    private readonly FirstRunViewModel _viewModel;

    public FirstRunWindow(FirstRunViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        // The view model raises RequestClose only after it saved the completed first run.
        _viewModel.RequestClose += OnRequestClose;
        Closed += (_, _) => _viewModel.RequestClose -= OnRequestClose;
        WindowTitleBarService.AttachBorderless(this, RootGrid);
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // InitializeAsync reports its own failures in StatusMessage; anything else is logged so
        // the async void handler cannot take the app down.
        try
        {
            await _viewModel.InitializeAsync();
        }
        catch (Exception exception)
        {
            Log.Error(exception, "First-run analysis failed.");
        }
    }

    private void OnRequestClose(object? sender, EventArgs e)
    {
        Close();
    }
}
