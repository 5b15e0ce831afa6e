namespace NovaLauncher.Application.Models;

public sealed record ModrinthProjectVersion(
    string Id,
    string Name,
    string VersionNumber,
    string VersionType,
    IReadOnlyList<string> GameVersions,
    IReadOnlyList<string> Loaders);
