using NovaLauncher.Application.Models;

namespace NovaLauncher.Application.Interfaces;

public interface IPlayWorkflowService
{
    /// <summary>
    /// Raised with the exit code, and whether the game left a crash report, when a game started by
    /// <see cref="LaunchSelectedAsync" /> exits.
    /// </summary>
    event EventHandler<(int ExitCode, bool HasCrashReport)>? GameExited;

    Task InstallSelectedAsync(IProgress<InstallProgress> progress, CancellationToken cancellationToken = default);

    /// <summary>
    /// Backs up the worlds, then re-verifies every game file and downloads the missing or damaged ones.
    /// </summary>
    Task RepairSelectedAsync(IProgress<InstallProgress> progress, CancellationToken cancellationToken = default);

    /// <summary>
    /// Installs the selected instance if needed and starts it; returns once the game process runs.
    /// </summary>
    Task LaunchSelectedAsync(
        IProgress<LaunchProgress> progress,
        MinecraftLaunchOptions options,
        CancellationToken cancellationToken = default);
}
