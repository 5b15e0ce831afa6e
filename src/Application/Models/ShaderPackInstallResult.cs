/*
 * Immutable wrapper around the summary of one installed shader pack.
 */
namespace NovaLauncher.Application.Models;

public sealed record ShaderPackInstallResult(InstalledShaderPackSummary ShaderPack);
