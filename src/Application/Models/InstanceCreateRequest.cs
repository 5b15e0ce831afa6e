/*
 * Immutable input for a new instance: name, game version, loader type, optional loader version,
 * description.
 */
using NovaLauncher.Domain.Enums;

namespace NovaLauncher.Application.Models;

public sealed record InstanceCreateRequest(
    string Name,
    string MinecraftVersion,
    LoaderType LoaderType,
    string? LoaderVersion,
    string Description);
