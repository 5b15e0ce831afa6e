namespace NovaLauncher.App.ViewModels;

/// <summary>
/// Ordering applied to the library's instance list.
/// </summary>
public enum InstanceSortMode
{
    /// <summary>
    /// Alphabetical order by instance name.
    /// </summary>
    Name,
    RecentlyPlayed,
    CreatedDate,
    FavoritesFirst,
}
