/*
 * On Loaded, it awaits initialization of a ModsViewModel DataContext and carries on on the UI
 * thread.
 */
using NovaLauncher.App.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace NovaLauncher.App.Views.Pages;

public partial class ModsPage : UserControl
{
    public ModsPage()
    {
        InitializeComponent();
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is ModsViewModel viewModel)
        {
            await viewModel.EnsureInitializedAsync().ConfigureAwait(true);
        }
    }
}
