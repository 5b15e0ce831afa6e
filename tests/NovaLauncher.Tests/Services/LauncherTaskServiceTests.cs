/*
 * Exercises LauncherTaskService, which runs one titled operation at a time and exposes its title,
 * message, percent and a cancel command. The first test waits on PropertyChanged until a progress
 * report reaches OperationMessage, checks the formatted state, then cancels. The second checks
 * that a running operation blocks a new one, and that success and failure leave different final
 * messages.
 */
using NovaLauncher.App.Services;
using NovaLauncher.Application.Models;

namespace NovaLauncher.Tests.Services;

public sealed class LauncherTaskServiceTests
{
    [Fact]
    public async Task RunAsync_ShowsProgress_AndCancelStopsTheOperation()
    {
        var tasks = new LauncherTaskService();
        // Completed from the PropertyChanged handler, so the test waits for the report to surface
        // instead of sleeping for a fixed time.
        var progressShown = new TaskCompletionSource();
        tasks.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(tasks.OperationMessage) && tasks.OperationMessage.StartsWith("Downloading"))
            {
                progressShown.TrySetResult();
            }
        };

        var run = tasks.RunAsync("Installing", async (progress, token) =>
        {
            progress.Report(new InstallProgress("Downloading", "client.jar", 1, 4, Percent: 25));
            // Waits until the token the service passed in is canceled, so the operation keeps
            // running until CancelCommand is executed.
            await Task.Delay(Timeout.Infinite, token);
        });

        await progressShown.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.True(tasks.IsOperationRunning);
        Assert.Equal("Installing", tasks.OperationTitle);
        Assert.Equal("Downloading: client.jar (1/4)", tasks.OperationMessage);
        Assert.Equal(25, tasks.OperationProgressPercent);
        Assert.True(tasks.CancelCommand.CanExecute(null));

        tasks.CancelCommand.Execute(null);

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);
        Assert.False(tasks.IsOperationRunning);
        Assert.Equal("Cancel requested.", tasks.OperationMessage);
    }

    [Fact]
    public async Task RunAsync_RefusesASecondOperation_AndReportsFailure()
    {
        var tasks = new LauncherTaskService();
        var release = new TaskCompletionSource();
        // release.Task stays pending until SetResult, which holds the first operation open while
        // the second one is refused.
        var first = tasks.RunAsync("First", (_, _) => release.Task);

        await Assert.ThrowsAsync<InvalidOperationException>(() => tasks.RunAsync("Second", (_, _) => Task.CompletedTask));
        release.SetResult();
        await first;
        Assert.Equal("Completed.", tasks.OperationMessage);
        Assert.Equal(100, tasks.OperationProgressPercent);

        await Assert.ThrowsAsync<IOException>(() => tasks.RunAsync("Third", (_, _) => throw new IOException("disk full")));
        Assert.Equal("Failed: disk full", tasks.OperationMessage);
    }
}
