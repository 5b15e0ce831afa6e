/*
 * Defines launcher view-model data: event arguments carrying the ID of an installed community
 * modpack, and an immutable modpack summary record whose computed properties build display text
 * and report whether an update source exists.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NovaLauncher.Application;

namespace NovaLauncher.App.ViewModels;

public sealed class CommunityModpackInstalledEventArgs : EventArgs
{
    public CommunityModpackInstalledEventArgs(Guid instanceId)
    {
        InstanceId = instanceId;
    }

    public Guid InstanceId { get; }
}

public sealed record ModpackSummaryViewModel(
    Guid Id,
    string Name,
    string Version,
    string Summary,
    string SourceFilePath,
    string ModrinthProjectId,
    string CurseForgeProjectId,
    string SourceVersionId,
    string PreviousSourceVersionId,
    bool IsVersionPinned,
    DateTimeOffset? LastUpdatedAt,
    DateTimeOffset CreatedAt)
{
    /// <summary>
    /// True when either project ID is non-blank; whitespace-only IDs count as absent.
    /// </summary>
    public bool HasUpdateSource =>
        !string.IsNullOrWhiteSpace(ModrinthProjectId) ||
        !string.IsNullOrWhiteSpace(CurseForgeProjectId);

    /// <summary>
    /// Name "Pack" with Version "1.2" gives "Pack 1.2"; a blank version gives just "Pack".
    /// </summary>
    public string DisplayName =>
        string.IsNullOrWhiteSpace(Version) ? Name : $"{Name} {Version}";

    /// <summary>
    /// Appends " - " and the path only when the path is non-blank.
    /// </summary>
    public string Detail =>
        string.IsNullOrWhiteSpace(SourceFilePath)
            ? Summary
            : $"{Summary} - {SourceFilePath}";
}
