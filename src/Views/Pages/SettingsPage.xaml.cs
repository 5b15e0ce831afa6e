/*
 * Code-behind for a settings user control that only loads its XAML.
 */
using System.Windows.Controls;

namespace NovaLauncher.App.Views.Pages;

public partial class SettingsPage : UserControl
{
    public SettingsPage()
    {
        InitializeComponent();
    }
}
