/*
 * Shader pack file name with nullable current version id, latest version id and latest number.
 */
namespace NovaLauncher.Application.Models;

public sealed record InstalledShaderPackUpdateSummary(
    string FileName,
    string? CurrentVersionId,
    string? LatestVersionId,
    string? LatestVersionNumber);
