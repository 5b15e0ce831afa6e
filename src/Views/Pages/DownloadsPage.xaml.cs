/*
 * Code-behind for the downloads page that only loads its XAML-defined component tree.
 */
using System.Windows.Controls;

namespace NovaLauncher.App.Views.Pages;

public partial class DownloadsPage : UserControl
{
    public DownloadsPage()
    {
        InitializeComponent();
    }
}
