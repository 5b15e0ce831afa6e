namespace NovaLauncher.Application.Models;

public sealed record ModrinthProjectVersion(
    string Id,
    string Name,
    string VersionNumber,
    string VersionType,
    IReadOnlyList<string> GameVersions,
    IReadOnlyList<string> Loaders)
{
    public string ProjectId { get; init; } = string.Empty;

    public IReadOnlyList<ModrinthVersionFile> Files { get; init; } = [];

    /// <summary>
    /// Dependency types as Modrinth names them: required, optional, incompatible, embedded.
    /// </summary>
    public IReadOnlyList<ModrinthVersionDependency> Dependencies { get; init; } = [];

    public DateTimeOffset DatePublished { get; init; }

    public string Changelog { get; init; } = string.Empty;

    /// <summary>
    /// The file marked primary, else the first one.
    /// </summary>
    public ModrinthVersionFile? PrimaryFile => Files.FirstOrDefault(file => file.Primary) ?? Files.FirstOrDefault();
}
