/*
 * Code-behind for a WPF user control whose constructor just loads its XAML-defined layout.
 */
using System.Windows.Controls;

namespace NovaLauncher.App.Views.Controls;

public partial class PendingModpackInstallsPanel : UserControl
{
    public PendingModpackInstallsPanel()
    {
        InitializeComponent();
    }
}
