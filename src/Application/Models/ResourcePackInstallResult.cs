/*
 * Immutable wrapper around the summary of one installed resource pack.
 */
namespace NovaLauncher.Application.Models;

public sealed record ResourcePackInstallResult(InstalledResourcePackSummary ResourcePack);
