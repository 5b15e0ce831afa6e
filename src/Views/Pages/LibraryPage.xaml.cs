/*
 * Library page code-behind whose event handler initializes a LibraryViewModel data context.
 */
using System.Windows;
using System.Windows.Controls;
using NovaLauncher.App.ViewModels;

namespace NovaLauncher.App.Views.Pages;

public partial class LibraryPage : UserControl
{
    public LibraryPage()
    {
        InitializeComponent();
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is LibraryViewModel vm)
        {
            // This resumes on the captured UI context, and unlike HomePage nothing is caught, so
            // failures leave this async void method.
            await vm.EnsureInitializedAsync().ConfigureAwait(true);
        }
    }
}
