using System.Windows.Controls;

namespace NovaLauncher.App.Views.Pages;

public partial class SettingsPage : UserControl
{
    /// <summary>
    /// The page is defined in markup; it only loads the saved settings when it is shown.
    /// </summary>
    public SettingsPage()
    {
        InitializeComponent();
        Loaded += async (_, _) => { if (DataContext is NovaLauncher.App.ViewModels.SettingsViewModel vm) await vm.LoadCommand.ExecuteAsync(null); };
    }
}
