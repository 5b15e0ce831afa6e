/*
 * Immutable input for editing an instance; unlike creation it also carries an optional Java
 * runtime id.
 */
using NovaLauncher.Domain.Enums;

namespace NovaLauncher.Application.Models;

public sealed record InstanceUpdateRequest(
    string Name,
    string MinecraftVersion,
    LoaderType LoaderType,
    string? LoaderVersion,
    string Description,
    Guid? JavaRuntimeId);
