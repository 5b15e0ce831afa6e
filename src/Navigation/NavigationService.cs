using Microsoft.Extensions.DependencyInjection;
using NovaLauncher.Application.Interfaces;

namespace NovaLauncher.App.Navigation;

/// <summary>
/// Resolves page view models from the host's services and keeps the instances it showed, so Back
/// returns to the same page object with its state.
/// </summary>
public sealed class NavigationService(IServiceProvider serviceProvider) : INavigationService
{
    private readonly Stack<object> _history = new();

    public event EventHandler? CurrentViewModelChanged;

    public object? CurrentViewModel { get; private set; }

    public bool CanGoBack => _history.Count > 0;

    public void NavigateTo<TViewModel>(object? parameter = null) where TViewModel : class
    {
        var viewModel = serviceProvider.GetRequiredService<TViewModel>();
        if (viewModel is INavigationParameterReceiver receiver)
        {
            receiver.OnNavigatedTo(parameter);
        }

        if (CurrentViewModel is not null && !ReferenceEquals(CurrentViewModel, viewModel))
        {
            _history.Push(CurrentViewModel);
        }

        CurrentViewModel = viewModel;
        CurrentViewModelChanged?.Invoke(this, EventArgs.Empty);
    }

    public void GoBack()
    {
        if (_history.Count == 0)
        {
            return;
        }

        CurrentViewModel = _history.Pop();
        CurrentViewModelChanged?.Invoke(this, EventArgs.Empty);
    }
}
