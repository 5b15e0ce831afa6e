/*
 * Mutable instance entity: a fresh random id and a UTC creation time are set on construction;
 * loader type and status start at their zero enum values, Vanilla and NotInstalled; loader
 * version, Java runtime id and last played time stay null until assigned.
 */
using NovaLauncher.Domain.Enums;

namespace NovaLauncher.Domain.Entities;

public sealed class MinecraftInstance
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public string Name { get; set; } = string.Empty;

    public string MinecraftVersion { get; set; } = string.Empty;

    public LoaderType LoaderType { get; set; }

    public string? LoaderVersion { get; set; }

    public string Description { get; set; } = string.Empty;

    public Guid? JavaRuntimeId { get; set; }

    public string GameDirectory { get; set; } = string.Empty;

    public InstanceStatus Status { get; set; }

    public bool IsFavorite { get; set; }

    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;

    public DateTimeOffset? LastPlayedAt { get; set; }
}
