using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NovaLauncher.App.Themes;
using NovaLauncher.App.ViewModels;

namespace NovaLauncher.App.Views;

public partial class MainWindow : Window
{
    private readonly MainWindowViewModel _viewModel;

    public MainWindow(MainWindowViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        WindowTitleBarService.AttachBorderless(this, RootGrid);
    }

    /// <summary>
    /// Keyboard selection and clicks on another item navigate. A change that only mirrors the view
    /// model's own selection (the OneWay binding) is skipped, so a page is not opened twice.
    /// </summary>
    private void OnNavigationSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (NavigationList.SelectedItem is NavigationItemViewModel item
            && !ReferenceEquals(item, _viewModel.SelectedNavigationItem))
        {
            _viewModel.NavigateCommand.Execute(item);
        }
    }

    /// <summary>
    /// A click on the item that is already selected raises no SelectionChanged; it still reopens
    /// that page when another page (Home, Back, a details page) is showing.
    /// </summary>
    private void OnNavigationItemMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is ListBoxItem { DataContext: NavigationItemViewModel item }
            && ReferenceEquals(item, _viewModel.SelectedNavigationItem)
            && _viewModel.CurrentViewModel?.GetType() != item.ViewModelType)
        {
            _viewModel.NavigateCommand.Execute(item);
        }
    }

    private void OnDismissUpdateClick(object sender, RoutedEventArgs e)
    {
        _viewModel.LauncherUpdateStatus.Hide();
    }
}
