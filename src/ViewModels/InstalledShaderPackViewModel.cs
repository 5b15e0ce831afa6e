/*
 * Combines an installed shader pack's stored details with an optional update lookup into one
 * immutable record, and derives its source and status labels from which identifiers are set.
 */
using NovaLauncher.Application.Models;

namespace NovaLauncher.App.ViewModels;

public sealed record InstalledShaderPackViewModel(
    string Name,
    string VersionNumber,
    string FileName,
    string FilePath,
    string? ModrinthProjectId,
    string? ModrinthVersionId,
    string? LatestVersionId,
    string? LatestVersionNumber)
{
    public string DisplayName => Name;
    public bool HasModrinthSource => !string.IsNullOrWhiteSpace(ModrinthVersionId);
    public bool HasUpdate => !string.IsNullOrWhiteSpace(LatestVersionId);
    public string Source => HasModrinthSource ? "Modrinth" : "Local zip";

    /// <summary>
    /// A set LatestVersionId wins even without a Modrinth version id; otherwise a blank
    /// ModrinthVersionId means local zip.
    /// </summary>
    public string Status => HasUpdate
        ? $"Update available: {LatestVersionNumber}"
        : HasModrinthSource ? "Up to date" : "Local zip";

    /// <summary>
    /// With no update summary, both latest fields are null, so HasUpdate is false.
    /// </summary>
    public static InstalledShaderPackViewModel From(
        InstalledShaderPackSummary pack,
        InstalledShaderPackUpdateSummary? update = null)
        => new(
            pack.Name,
            pack.VersionNumber,
            pack.FileName,
            pack.FilePath,
            pack.ModrinthProjectId,
            pack.ModrinthVersionId,
            update?.LatestVersionId,
            update?.LatestVersionNumber);
}
