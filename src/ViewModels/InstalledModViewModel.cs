/*
 * Turns a stored installed mod and an optional update summary into an immutable list row, deriving
 * state, source and update text from those fields.
 */
using NovaLauncher.Domain.Entities;

namespace NovaLauncher.App.ViewModels;

public sealed record InstalledModViewModel(
    Guid Id,
    string Name,
    string VersionNumber,
    string FileName,
    string FilePath,
    string ModrinthProjectId,
    string ModrinthVersionId,
    string CurseForgeProjectId,
    string CurseForgeFileId,
    string WebsiteUrl,
    bool IsEnabled,
    bool IsLocal,
    string LatestVersionId,
    string LatestVersionNumber)
{
    public string DisplayName => Name;
    public bool HasUpdate => !string.IsNullOrWhiteSpace(LatestVersionId);
    public string StateText => IsEnabled ? "Enabled" : "Disabled";
    public string Status => HasUpdate ? $"{StateText} - Update available: {LatestVersionNumber}" : StateText;
    /// <summary>
    /// CurseForge wins when its project id is set; otherwise a mod flagged local shows as a local
    /// jar.
    /// </summary>
    public string Source => string.IsNullOrWhiteSpace(CurseForgeProjectId) ? IsLocal ? "Local jar" : "Modrinth" : "CurseForge";
    public string UpdateStatus => HasUpdate ? $"Latest: {LatestVersionNumber}" : IsLocal ? "Local jar" : "Up to date";

    /// <summary>
    /// IsLocal holds only when both the Modrinth version id and the CurseForge project id are
    /// blank; with no summary the latest fields are null, so HasUpdate is false.
    /// </summary>
    public static InstalledModViewModel From(InstalledMod mod, NovaLauncher.Application.Models.InstalledModUpdateSummary? update = null)
        => new(mod.Id, mod.Name, mod.VersionNumber, mod.FileName, mod.FilePath, mod.ModrinthProjectId, mod.ModrinthVersionId, mod.CurseForgeProjectId, mod.CurseForgeFileId, mod.WebsiteUrl, mod.IsEnabled, string.IsNullOrWhiteSpace(mod.ModrinthVersionId) && string.IsNullOrWhiteSpace(mod.CurseForgeProjectId), update?.LatestVersionId, update?.LatestVersionNumber);
}
