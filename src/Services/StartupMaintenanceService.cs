using Microsoft.Extensions.Logging;
using NovaLauncher.Application.Interfaces;

namespace NovaLauncher.App.Services;

/// <summary>
/// Start-up housekeeping: removes the executable copies left by earlier update apply hosts.
/// </summary>
public sealed class StartupMaintenanceService(
    IAppDataService appDataService,
    ILogger<StartupMaintenanceService> logger)
{
    public Task RunAsync(CancellationToken cancellationToken = default) => Task.Run(() =>
    {
        var applyHostRoot = Path.Combine(appDataService.Paths.RootDirectory, "updates", "apply-host");
        if (Directory.Exists(applyHostRoot))
        {
            foreach (var directory in Directory.EnumerateDirectories(applyHostRoot))
            {
                cancellationToken.ThrowIfCancellationRequested();
                TryDelete(directory);
            }
        }
    }, cancellationToken);

    private void TryDelete(string path)
    {
        try
        {
            Directory.Delete(path, recursive: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A file still in use (for example an apply host that is running) is kept for later.
            logger.LogDebug(exception, "Could not remove {Path} during start-up maintenance.", path);
        }
    }
}
