/*
 * Lets a navigation target receive an optional parameter on arrival.
 */
namespace NovaLauncher.App.Navigation;

public interface INavigationParameterReceiver
{
    void OnNavigatedTo(object? parameter);
}
