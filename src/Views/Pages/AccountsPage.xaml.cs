/*
 * Code-behind for the accounts page that only loads its XAML-defined component tree.
 */
using System.Windows.Controls;

namespace NovaLauncher.App.Views.Pages;

public partial class AccountsPage : UserControl
{
    public AccountsPage()
    {
        InitializeComponent();
    }
}
