using System.Globalization;
using NovaLauncher.Application.Models;

namespace NovaLauncher.App.ViewModels;

/// <summary>
/// Immutable row for one world folder of the selected instance; FolderName is the identity used
/// for export and delete.
/// </summary>
public sealed record InstalledWorldViewModel(
    string FolderName,
    string Name,
    string DirectoryPath,
    long SizeBytes,
    DateTimeOffset LastModifiedAt)
{
    /// <summary>
    /// The level name when the world has one, otherwise the folder name.
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(Name) ? FolderName : Name;

    /// <summary>
    /// The folder is shown only when it differs from the displayed name.
    /// </summary>
    public string Detail => string.Equals(DisplayName, FolderName, StringComparison.Ordinal)
        ? SizeDisplay
        : $"{FolderName} - {SizeDisplay}";

    public string Status => string.Format(
        CultureInfo.CurrentCulture,
        ViewModelBase.Localize("Modified {0:g}", "Sửa đổi {0:g}"),
        LastModifiedAt.ToLocalTime());

    /// <summary>
    /// Bytes to MiB with one decimal: 5,767,168 bytes shows "5.5 MB".
    /// </summary>
    public string SizeDisplay => $"{Math.Max(0, SizeBytes) / 1024d / 1024d:0.0} MB";

    public static InstalledWorldViewModel From(InstalledWorldSummary world)
        => new(world.FolderName, world.Name, world.DirectoryPath, world.SizeBytes, world.LastModifiedAt);
}
