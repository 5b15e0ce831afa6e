/*
 * When the page loads, it asks its ModpacksViewModel, if that is the DataContext, to initialize,
 * and then carries on on the UI thread.
 */
using NovaLauncher.App.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace NovaLauncher.App.Views.Pages;

public partial class ModpacksPage : UserControl
{
    public ModpacksPage()
    {
        InitializeComponent();
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is ModpacksViewModel viewModel)
        {
            await viewModel.EnsureInitializedAsync().ConfigureAwait(true);
        }
    }
}
