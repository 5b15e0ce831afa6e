using System.Windows;
using NovaLauncher.App.ViewModels;

namespace NovaLauncher.App.Views;

/// <summary>
/// Profile, backup and crash-recovery tools of the mod libraries page, bound to the page's own
/// view model so both show the same selected profile.
/// </summary>
public partial class InstanceToolsWindow : Window
{
    private readonly ModLibrariesViewModel _viewModel;

    public InstanceToolsWindow(ModLibrariesViewModel viewModel)
    {
        _viewModel = viewModel;
        InitializeComponent();
        DataContext = viewModel;
    }

    /// <summary>
    /// The view model loads backups only when a profile is chosen, so the window reads the current
    /// backups and crash state itself when it opens.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            await _viewModel.RefreshManagedBackupsCommand.ExecuteAsync(null).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _viewModel.BackupStatus = ex.Message;
        }

        try
        {
            await _viewModel.RefreshCrashRecoveryCommand.ExecuteAsync(null).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _viewModel.CrashRecoveryStatus = ex.Message;
        }
    }
}
