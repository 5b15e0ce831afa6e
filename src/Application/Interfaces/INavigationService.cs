/*
 * Switches the current view model by type with an optional parameter and supports going back.
 * Listeners watch CurrentViewModelChanged.
 */
namespace NovaLauncher.Application.Interfaces;

public interface INavigationService
{
    event EventHandler? CurrentViewModelChanged;

    object? CurrentViewModel { get; }

    bool CanGoBack { get; }

    void NavigateTo<TViewModel>(object? parameter = null) where TViewModel : class;

    void GoBack();
}
