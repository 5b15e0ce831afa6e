/*
 * Combines an installed resource pack summary with an optional update summary into an immutable
 * record. Its computed properties give the UI a source label and a status line. When From gets no
 * update, the latest-version fields are null.
 */
using NovaLauncher.Application.Models;

namespace NovaLauncher.App.ViewModels;

public sealed record InstalledResourcePackViewModel(
    string Name,
    string VersionNumber,
    string FileName,
    string FilePath,
    string ModrinthProjectId,
    string ModrinthVersionId,
    string CurseForgeProjectId,
    string CurseForgeFileId,
    string LatestVersionId,
    string LatestVersionNumber)
{
    public string DisplayName => Name;

    /// <summary>
    /// A source counts only when its version or file id holds non-whitespace text; the project ids
    /// are not checked.
    /// </summary>
    public bool HasModrinthSource =>
        !string.IsNullOrWhiteSpace(ModrinthVersionId);

    public bool HasCurseForgeSource =>
        !string.IsNullOrWhiteSpace(CurseForgeFileId);

    public bool HasUpdate =>
        !string.IsNullOrWhiteSpace(LatestVersionId);

    /// <summary>
    /// CurseForge is checked first, so a pack with both ids shows as CurseForge.
    /// </summary>
    public string Source =>
        HasCurseForgeSource
            ? "CurseForge"
            : HasModrinthSource
                ? "Modrinth"
                : "Local zip";

    /// <summary>
    /// Status checks Modrinth before CurseForge, the reverse of Source, so a pack with both ids and
    /// no update reads "Up to date". A pending update overrides both.
    /// </summary>
    public string Status =>
        HasUpdate
            ? $"Update available: {LatestVersionNumber}"
            : HasModrinthSource
                ? "Up to date"
                : HasCurseForgeSource
                    ? "Installed from CurseForge"
                    : "Local zip";

    public static InstalledResourcePackViewModel From(
        InstalledResourcePackSummary pack,
        InstalledResourcePackUpdateSummary? update = null)
    {
        return new InstalledResourcePackViewModel(
            pack.Name,
            pack.VersionNumber,
            pack.FileName,
            pack.FilePath,
            pack.ModrinthProjectId,
            pack.ModrinthVersionId,
            pack.CurseForgeProjectId,
            pack.CurseForgeFileId,
            update?.LatestVersionId,
            update?.LatestVersionNumber);
    }
}
