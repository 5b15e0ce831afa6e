/*
 * Lists, checks and updates the shader packs of an instance and installs them from Modrinth.
 * Unlike resource packs, it offers no CurseForge install.
 */
using NovaLauncher.Application.Models;
using NovaLauncher.Domain.Entities;

namespace NovaLauncher.Application.Interfaces;

public interface IShaderPackInstallationService
{
    Task<IReadOnlyList<InstalledShaderPackSummary>> GetInstalledShaderPacksAsync(
        MinecraftInstance instance,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<InstalledShaderPackUpdateSummary>> CheckForUpdatesAsync(
        MinecraftInstance instance,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// A single update names the pack by its file name.
    /// </summary>
    Task<ShaderPackInstallResult> UpdateAsync(
        MinecraftInstance instance,
        string fileName,
        IProgress<InstallProgress> progress,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The bulk update returns a list of results.
    /// </summary>
    Task<IReadOnlyList<ShaderPackInstallResult>> UpdateAllAsync(
        MinecraftInstance instance,
        IProgress<InstallProgress> progress,
        CancellationToken cancellationToken = default);

    Task<ShaderPackInstallResult> InstallFromModrinthAsync(
        MinecraftInstance instance,
        string slug,
        IProgress<InstallProgress> progress,
        CancellationToken cancellationToken = default);
}
