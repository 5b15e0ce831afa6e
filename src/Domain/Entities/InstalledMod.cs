/*
 * Mutable installed mod entry: a fresh random Guid id on construction, empty-string name, version
 * and file fields, optional Modrinth, CurseForge and website references, and enabled by default.
 */
namespace NovaLauncher.Domain.Entities;

public sealed class InstalledMod
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public string Name { get; set; } = string.Empty;

    public string VersionNumber { get; set; } = string.Empty;

    public string FileName { get; set; } = string.Empty;

    public string FilePath { get; set; } = string.Empty;

    public string? ModrinthProjectId { get; set; }

    public string? ModrinthVersionId { get; set; }

    public string? CurseForgeProjectId { get; set; }

    public string? CurseForgeFileId { get; set; }

    public string? WebsiteUrl { get; set; }

    public bool IsEnabled { get; set; } = true;
}
