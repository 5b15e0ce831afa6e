using Microsoft.Extensions.Logging;
using NovaLauncher.Application.Interfaces;

namespace NovaLauncher.App.Services;

/// <summary>
/// Start-up housekeeping: removes the executable copies left by earlier update apply hosts and log
/// files older than two weeks.
/// </summary>
public sealed class StartupMaintenanceService(
    IAppDataService appDataService,
    ILogger<StartupMaintenanceService> logger)
{
    private static readonly TimeSpan LogRetention = TimeSpan.FromDays(14);

    public Task RunAsync(CancellationToken cancellationToken = default) => Task.Run(() =>
    {
        var applyHostRoot = Path.Combine(appDataService.Paths.RootDirectory, "updates", "apply-host");
        if (Directory.Exists(applyHostRoot))
        {
            foreach (var directory in Directory.EnumerateDirectories(applyHostRoot))
            {
                cancellationToken.ThrowIfCancellationRequested();
                TryDelete(() => Directory.Delete(directory, recursive: true), directory);
            }
        }

        var oldest = DateTime.UtcNow - LogRetention;
        foreach (var logFile in Directory.EnumerateFiles(appDataService.Paths.LogsDirectory, "*.log"))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (File.GetLastWriteTimeUtc(logFile) < oldest)
            {
                TryDelete(() => File.Delete(logFile), logFile);
            }
        }
    }, cancellationToken);

    private void TryDelete(Action delete, string path)
    {
        try
        {
            delete();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A file still in use (for example an apply host that is running) is kept for later.
            logger.LogDebug(exception, "Could not remove {Path} during start-up maintenance.", path);
        }
    }
}
