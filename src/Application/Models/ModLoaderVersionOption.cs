/*
 * Loader version string paired with a flag marking it stable.
 */
namespace NovaLauncher.Application.Models;

public sealed record ModLoaderVersionOption(string Version, bool IsStable);
