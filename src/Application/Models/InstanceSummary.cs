/*
 * Immutable listing row for an instance: identity, version, loader, status, times and favorite
 * flag.
 */
using NovaLauncher.Domain.Enums;

namespace NovaLauncher.Application.Models;

public sealed record InstanceSummary(
    Guid Id,
    string Name,
    string MinecraftVersion,
    LoaderType LoaderType,
    string LoaderDisplay,
    InstanceStatus Status,
    DateTimeOffset CreatedAt,
    DateTimeOffset? LastPlayedAt,
    bool IsFavorite);
