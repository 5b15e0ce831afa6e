/*
 * Immutable comparison of current and target game version and loader, with a confirmation flag and
 * incompatible mod names.
 */
using NovaLauncher.Domain.Enums;

namespace NovaLauncher.Application.Models;

public sealed record InstanceUpdateAnalysis(
    bool RequiresConfirmation,
    string CurrentMinecraftVersion,
    string TargetMinecraftVersion,
    LoaderType CurrentLoaderType,
    LoaderType TargetLoaderType,
    IReadOnlyList<string> IncompatibleModNames);
