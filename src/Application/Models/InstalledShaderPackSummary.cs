/*
 * Immutable description of an installed shader pack file with optional Modrinth project and
 * version ids.
 */
namespace NovaLauncher.Application.Models;

public sealed record InstalledShaderPackSummary(
    string Name,
    string VersionNumber,
    string FileName,
    string FilePath,
    string? ModrinthProjectId,
    string? ModrinthVersionId);
