/*
 * Contract for hiding and showing the launcher window.
 */
namespace NovaLauncher.App.Services;

public interface ILauncherWindowService
{
    void Hide();

    void Show();
}
