/*
 * Immutable server check result; every detail but the online flag and check time is nullable.
 */
namespace NovaLauncher.Application.Models;

public sealed record MinecraftServerStatus(
    bool IsOnline,
    TimeSpan? Latency,
    int? OnlinePlayers,
    int? MaxPlayers,
    string? VersionName,
    string? Description,
    string? ErrorMessage,
    DateTimeOffset CheckedAt);
