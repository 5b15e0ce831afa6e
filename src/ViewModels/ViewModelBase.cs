using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace NovaLauncher.App.ViewModels;

/// <summary>
/// Shared base so every view model gets ObservableObject change notification.
/// </summary>
public abstract class ViewModelBase : ObservableObject
{
    /// <summary>
    /// Any UI culture whose name starts with "vi" gets Vietnamese. Every other culture gets
    /// English. The culture is read on each call, so labels follow it when notifications fire.
    /// </summary>
    internal static string Localize(string english, string vietnamese)
        => CultureInfo.CurrentUICulture.Name.StartsWith("vi", StringComparison.OrdinalIgnoreCase)
            ? vietnamese
            : english;
}
