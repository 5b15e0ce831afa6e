/*
 * Adds a title and subtitle, fixed at construction, to the shared view model base.
 */
namespace NovaLauncher.App.ViewModels;

public abstract class PageViewModelBase : ViewModelBase
{
    protected PageViewModelBase(string title, string subtitle)
    {
        Title = title;
        Subtitle = subtitle;
    }

    public string Title { get; }
    public string Subtitle { get; }
}
