using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using NovaLauncher.App.ViewModels;

namespace NovaLauncher.App.Views.Pages;

public partial class AccountsPage : UserControl
{
    public AccountsPage()
    {
        InitializeComponent();
        Loaded += async (_, _) => { if (DataContext is AccountsViewModel vm) await vm.RefreshCommand.ExecuteAsync(null); };
    }

    /// <summary>
    /// Opens the sign-in page of the device code in the user's browser.
    /// </summary>
    private void OnDeviceCodeLinkClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not AccountsViewModel vm || string.IsNullOrEmpty(vm.DeviceCodeUrl))
        {
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo(vm.DeviceCodeUrl) { UseShellExecute = true })?.Dispose();
        }
        catch (Win32Exception ex)
        {
            vm.StatusMessage = $"The browser could not be opened ({ex.Message}); open {vm.DeviceCodeUrl} yourself.";
        }
    }
}
