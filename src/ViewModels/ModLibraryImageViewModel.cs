/*
 * Describes one gallery image by URL, with an optional title and description merged into a single
 * caption.
 */
namespace NovaLauncher.App.ViewModels;

public sealed record ModLibraryImageViewModel(
    string Url,
    string Title,
    string Description)
{
    public bool HasCaption =>
        !string.IsNullOrWhiteSpace(Title) ||
        !string.IsNullOrWhiteSpace(Description);

    /// <summary>
    /// Gives "Title - Description" when both are non-blank, the description alone when the title is
    /// blank, and otherwise the title, which may itself be blank.
    /// </summary>
    public string Caption
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(Description))
            {
                return string.IsNullOrWhiteSpace(Title)
                    ? Description
                    : $"{Title} - {Description}";
            }

            return Title;
        }
    }
}
