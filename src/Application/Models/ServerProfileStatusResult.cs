/*
 * Links a server profile id to the status found for it.
 */
namespace NovaLauncher.Application.Models;

public sealed record ServerProfileStatusResult(Guid ServerId, MinecraftServerStatus Status);
