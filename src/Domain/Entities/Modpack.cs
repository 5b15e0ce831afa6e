/*
 * Mutable modpack entity tied to an instance by InstanceId, which is the empty Guid until
 * assigned. Every string starts empty rather than null, including the Modrinth and CurseForge
 * project ids and the current and previous source version ids; a fresh random id and a UTC
 * creation time are set on construction.
 */
namespace NovaLauncher.Domain.Entities;

public sealed class Modpack
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public Guid InstanceId { get; set; }

    public string Name { get; set; } = string.Empty;

    public string Version { get; set; } = string.Empty;

    public string Summary { get; set; } = string.Empty;

    public string SourceFilePath { get; set; } = string.Empty;

    public string ModrinthProjectId { get; set; } = string.Empty;

    public string CurseForgeProjectId { get; set; } = string.Empty;

    public string SourceVersionId { get; set; } = string.Empty;

    public string PreviousSourceVersionId { get; set; } = string.Empty;

    public bool IsVersionPinned { get; set; }

    public DateTimeOffset? LastUpdatedAt { get; set; }

    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
}
