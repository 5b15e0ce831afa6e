/*
 * Tests the download queue service and its page view model: a normal download, a failed one, a
 * concurrency limit, pause, resume, cancel, retry, clearing finished entries, and a SHA-1 check. A
 * loopback listener that never answers keeps four transfers open, so a fifth stays queued while
 * the page's commands act on it.
 */
using System.Net;
using System.Net.Sockets;
using NovaLauncher.App.ViewModels;
using NovaLauncher.Domain.Enums;
using NovaLauncher.Infrastructure.Downloads;
using NovaLauncher.Stubs;

namespace NovaLauncher.Tests.Downloads;

public sealed class DownloadsTests
{
    [Fact]
    public void Queue_ListsDownloads_PausesResumesCancelsRetries_AndClearsFinished() => AsyncContext.Run(async () =>
    {
        using var stub = StubServer.Start();
        using var services = new TestServices(stub);
        var queue = services.Get<DownloadQueueService>();
        var page = services.Get<DownloadsViewModel>();
        var target = Path.Combine(services.Root, "files");

        await queue.DownloadAsync(stub.BaseUrl + "/mc/version_manifest_v2.json", Path.Combine(target, "manifest.json"));
        Assert.Contains("1.21.4", await File.ReadAllTextAsync(Path.Combine(target, "manifest.json")));
        // The task is stored first and awaited afterwards; a missing file ends in
        // HttpRequestException.
        var missing = queue.DownloadAsync(stub.BaseUrl + "/mc/missing.json", Path.Combine(target, "missing.json"));
        await Assert.ThrowsAsync<HttpRequestException>(() => missing);

        // Four transfers to a server that never answers hold every slot, so the fifth waits.
        using var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        var silentUrl = $"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/slow.bin";
        using var stopSlow = new CancellationTokenSource();
        // All four slow transfers share one token, so a single Cancel ends them together.
        var slow = Enumerable.Range(0, 4).Select(i => queue.DownloadAsync(silentUrl, Path.Combine(target, $"slow{i}.bin"), cancellationToken: stopSlow.Token)).ToList();
        var waiting = queue.DownloadAsync(stub.BaseUrl + "/mc/version_manifest_v2.json", Path.Combine(target, "waiting.json"));

        await page.RefreshCommand.ExecuteAsync(null);
        // Seven entries: the manifest, the missing file, four slow transfers and the waiting one.
        // The newest is listed first, so index 0 is the queued waiting entry.
        Assert.Equal(7, page.Downloads.Count);
        Assert.Equal(DownloadStatus.Queued, page.Downloads[0].Status);
        Assert.Equal(DownloadStatus.Failed, page.Downloads.Single(item => item.FileName == "missing.json").Status);

        page.SelectedDownload = page.Downloads[0];
        await page.PauseSelectedCommand.ExecuteAsync(null);
        // Polls the most recent entry until the pause is applied, reading Result inside the
        // condition.
        await TestServices.WaitUntilAsync(() => queue.GetRecentAsync(1).Result[0].Status == DownloadStatus.Paused);
        await page.RefreshCommand.ExecuteAsync(null);
        Assert.True(page.ResumeSelectedCommand.CanExecute(null));
        await page.ResumeSelectedCommand.ExecuteAsync(null);
        await page.RefreshCommand.ExecuteAsync(null);
        // After resuming, the entry goes back to Queued because all four slots are still taken.
        Assert.Equal(DownloadStatus.Queued, page.SelectedDownload!.Status);
        await page.CancelSelectedCommand.ExecuteAsync(null);
        // Canceling the selected entry ends the waiting transfer's task with a cancellation.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => waiting);

        // Canceling the slow transfers frees every slot before the waiting entry is retried.
        stopSlow.Cancel();
        foreach (var transfer in slow)
        {
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => transfer);
        }

        await page.RefreshCommand.ExecuteAsync(null);
        page.SelectedDownload = page.Downloads.Single(item => item.FileName == "waiting.json");
        await page.RetrySelectedCommand.ExecuteAsync(null);
        await TestServices.WaitUntilAsync(() => File.Exists(Path.Combine(target, "waiting.json")));

        await page.RefreshCommand.ExecuteAsync(null);
        await page.ClearFinishedCommand.ExecuteAsync(null);
        // Every entry has finished by now, whether completed, failed or canceled, so clearing
        // empties the list.
        Assert.Empty(page.Downloads);
        Assert.Equal("Finished downloads cleared.", page.StatusMessage);
    });

    [Fact]
    public async Task DownloadAsync_RejectsAFileWhoseHashDoesNotMatch()
    {
        using var stub = StubServer.Start();
        using var services = new TestServices(stub);
        var destination = Path.Combine(services.Root, "manifest.json");

        await Assert.ThrowsAsync<InvalidDataException>(() => services.Get<DownloadQueueService>()
            .DownloadAsync(stub.BaseUrl + "/mc/version_manifest_v2.json", destination, sha1: new string('0', 40)));
        // Neither the destination nor its .part file may be left on disk after the rejection.
        Assert.False(File.Exists(destination));
        Assert.False(File.Exists(destination + ".part"));
    }
}
