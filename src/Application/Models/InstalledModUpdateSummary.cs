/*
 * Pairs an installed mod's id and current version id with the latest version.
 */
namespace NovaLauncher.Application.Models;

public sealed record InstalledModUpdateSummary(
    Guid InstalledModId,
    string? CurrentVersionId,
    string LatestVersionId,
    string LatestVersionNumber);
