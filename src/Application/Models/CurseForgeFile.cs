namespace NovaLauncher.Application.Models;

/// <summary>
/// A CurseForge file. <see cref="DownloadUrl" /> is null when the author disallows downloads
/// from other apps. Dependency relation types: 1 embedded, 2 optional, 3 required, 4 tool,
/// 5 incompatible, 6 include.
/// </summary>
public sealed record CurseForgeFile(
    int Id,
    int ModId,
    string DisplayName,
    string FileName,
    string? DownloadUrl,
    IReadOnlyList<string> GameVersions,
    DateTimeOffset FileDate,
    IReadOnlyList<CurseForgeFileDependency> Dependencies,
    string? Sha1);
