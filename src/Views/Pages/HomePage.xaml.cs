/*
 * Home page code-behind whose event handler refreshes the background through a HomeViewModel data
 * context.
 */
using System.Windows;
using System.Windows.Controls;
using NovaLauncher.App.ViewModels;

namespace NovaLauncher.App.Views.Pages;

public partial class HomePage : UserControl
{
    public HomePage()
    {
        InitializeComponent();
    }

    private async void HomePage_Loaded(object sender, RoutedEventArgs e)
    {
        // Any exception from the refresh is swallowed here, so none escapes this async void
        // handler; a null or other DataContext does nothing.
        try
        {
            if (DataContext is HomeViewModel vm)
            {
                await vm.RefreshHomeBackgroundCommand.ExecuteAsync(null);
            }
        }
        catch
        {
        }
    }
}
