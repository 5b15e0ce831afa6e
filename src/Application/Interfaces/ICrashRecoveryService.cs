/*
 * Reads the crash-recovery state of an instance and runs one recovery action on it. Each action
 * answers with a CrashRecoveryResult.
 */
using NovaLauncher.Application.Models;
using NovaLauncher.Domain.Entities;

namespace NovaLauncher.Application.Interfaces;

public interface ICrashRecoveryService
{
    Task<CrashRecoveryState> GetStateAsync(MinecraftInstance instance, CancellationToken cancellationToken = default);

    /// <summary>
    /// reportId names a crash report; the state from GetStateAsync exposes one as Report.Id.
    /// </summary>
    Task<CrashRecoveryResult> DisableSuspectedModAsync(
        MinecraftInstance instance,
        Guid reportId,
        CancellationToken cancellationToken = default);

    Task<CrashRecoveryResult> EnableSafeModeAsync(
        MinecraftInstance instance,
        CancellationToken cancellationToken = default);

    Task<CrashRecoveryResult> RestoreLatestBackupAsync(
        MinecraftInstance instance,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// outputPath is where the export goes; the result also has an OutputPath field that can carry
    /// a path back.
    /// </summary>
    Task<CrashRecoveryResult> ExportDiagnosticsAsync(
        MinecraftInstance instance,
        string outputPath,
        CancellationToken cancellationToken = default);
}
