/*
 * Pairs a resource pack file name and current version id with the latest version.
 */
namespace NovaLauncher.Application.Models;

public sealed record InstalledResourcePackUpdateSummary(
    string FileName,
    string? CurrentVersionId,
    string LatestVersionId,
    string LatestVersionNumber);
