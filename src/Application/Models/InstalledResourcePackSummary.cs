/*
 * Immutable description of an installed resource pack file, with optional Modrinth and CurseForge
 * ids.
 */
namespace NovaLauncher.Application.Models;

public sealed record InstalledResourcePackSummary(
    string Name,
    string VersionNumber,
    string FileName,
    string FilePath,
    string? ModrinthProjectId,
    string? ModrinthVersionId,
    string? CurseForgeProjectId,
    string? CurseForgeFileId);
