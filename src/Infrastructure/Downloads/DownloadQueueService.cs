/*
 * Runs each download as an Entry in a shared list and moves it through Queued, Downloading and
 * then a final or paused status. DownloadAsync, RetryAsync and ResumeAsync all go through Start,
 * which gives the entry a fresh cancellation source and fires off RunAsync. RunAsync waits for a
 * semaphore slot, lets TransferAsync stream the body into a ".part" file, and records the outcome
 * through Finish. Pause and cancel only set StopReason and cancel the entry's token, and RunAsync
 * reads that reason to tell them apart from a failure. The DownloadAsync caller waits on the
 * entry's Completion, which is settled on success, failure or cancel but left pending on pause.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using NovaLauncher.Application.Interfaces;
using NovaLauncher.Application.Models;
using NovaLauncher.Domain.Enums;

namespace NovaLauncher.Infrastructure.Downloads;

/// <summary>
/// Every file the launcher downloads goes through this queue, so the Downloads page lists it and
/// can pause, resume, cancel and retry it. At most four transfers run at once; a paused transfer
/// keeps its ".part" file and continues from there with a range request.
/// </summary>
public sealed class DownloadQueueService(
    HttpClient httpClient,
    ILogger<DownloadQueueService> logger) : IDownloadQueueService
{
    private readonly SemaphoreSlim _slots = new(4, 4);
    /// <summary>
    /// Held only while reading or changing _entries; the fields of each Entry are written outside
    /// it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Kept in the order downloads were queued, so the last element is the newest; a retried or
    /// resumed entry keeps its place.
    /// </summary>
    private readonly List<Entry> _entries = [];

    public event EventHandler? QueueChanged;

    /// <summary>
    /// Queues a download and completes when the file is at <paramref name="destinationPath" />.
    /// A pause keeps the caller waiting until the download is resumed; cancel (by the caller or on
    /// the Downloads page) ends it with <see cref="OperationCanceledException" />.
    /// </summary>
    public async Task DownloadAsync(
        string url,
        string destinationPath,
        string? sha1 = null,
        IProgress<DownloadProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var entry = new Entry(Guid.NewGuid(), url, destinationPath, sha1, progress);
        lock (_gate)
        {
            _entries.Add(entry);
        }

        Start(entry);
        // If the token is already canceled, Register runs the callback at once. Disposing the
        // registration when the method returns stops a later cancel from reaching an entry whose
        // outcome is already set.
        await using var registration = cancellationToken.Register(() => _ = CancelAsync(entry.Id, CancellationToken.None));
        await entry.Completion.Task.ConfigureAwait(false);
    }

    public Task<IReadOnlyList<DownloadQueueItem>> GetRecentAsync(
        int count,
        CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            // Reversing before Take gives the newest entries first. For example, with five entries
            // and count 2, the fifth and fourth are returned; a count of zero or less gives an
            // empty list.
            IReadOnlyList<DownloadQueueItem> items = _entries
                .AsEnumerable()
                .Reverse()
                .Take(count)
                .Select(entry => new DownloadQueueItem(
                    entry.Id,
                    entry.Url,
                    Path.GetFileName(entry.DestinationPath),
                    entry.DestinationPath,
                    entry.Status,
                    entry.DownloadedBytes,
                    entry.TotalBytes,
                    entry.ErrorMessage))
                .ToList();
            return Task.FromResult(items);
        }
    }

    public Task RetryAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var entry = Find(id);
        if (entry.Status is not (DownloadStatus.Failed or DownloadStatus.Canceled))
        {
            throw new InvalidOperationException("Only a failed or canceled download can be retried.");
        }

        // Nobody awaits a retried download, so its failure is observed here.
        entry.Completion = NewCompletion();
        // Reading task.Exception marks a fault as observed; NotOnRanToCompletion runs this for
        // both faulted and canceled outcomes.
        _ = entry.Completion.Task.ContinueWith(static task => task.Exception, TaskContinuationOptions.NotOnRanToCompletion);
        Start(entry);
        return Task.CompletedTask;
    }

    public Task PauseAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var entry = Find(id);
        if (entry.Status is not (DownloadStatus.Queued or DownloadStatus.Downloading))
        {
            throw new InvalidOperationException("Only a queued or running download can be paused.");
        }

        // The reason must be set before the token is canceled, because RunAsync's catch filter
        // reads it when the OperationCanceledException arrives; an exception seen without a reason
        // is recorded as a failure.
        entry.StopReason = DownloadStatus.Paused;
        // A queued entry is stopped while it waits for a slot, so it becomes Paused without ever
        // holding one.
        entry.Transfer?.Cancel();
        return Task.CompletedTask;
    }

    public Task ResumeAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var entry = Find(id);
        if (entry.Status != DownloadStatus.Paused)
        {
            throw new InvalidOperationException("Only a paused download can be resumed.");
        }

        // The paused entry still has its original Completion, so the caller of DownloadAsync keeps
        // waiting and is released when this run ends.
        Start(entry);
        return Task.CompletedTask;
    }

    public Task CancelAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var entry = Find(id);
        switch (entry.Status)
        {
            case DownloadStatus.Queued or DownloadStatus.Downloading:
                entry.StopReason = DownloadStatus.Canceled;
                // A Completed, Failed or already Canceled entry matches neither case, so
                // cancelling it changes nothing.
                entry.Transfer?.Cancel();
                break;
            case DownloadStatus.Paused:
                // Nothing is running, so the cancel is finished here.
                Finish(entry, DownloadStatus.Canceled, null);
                DeletePartFile(entry);
                // The DownloadAsync caller then sees an OperationCanceledException.
                entry.Completion.TrySetCanceled();
                break;
        }

        return Task.CompletedTask;
    }

    public Task ClearFinishedAsync(CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            // Queued, Downloading and Paused entries stay, so they can still be found by id.
            _entries.RemoveAll(entry => entry.Status is DownloadStatus.Completed or DownloadStatus.Failed or DownloadStatus.Canceled);
        }

        RaiseQueueChanged();
        return Task.CompletedTask;
    }

    private Entry Find(Guid id)
    {
        lock (_gate)
        {
            // Throws for an id that ClearFinishedAsync has removed, so the public operations fail
            // on a stale id.
            return _entries.FirstOrDefault(entry => entry.Id == id)
                ?? throw new InvalidOperationException("The download is no longer in the queue.");
        }
    }

    private void Start(Entry entry)
    {
        // A canceled source cannot be reset, so each run gets its own.
        entry.Transfer = new CancellationTokenSource();
        // Clearing an earlier pause reason keeps it from turning a later failure into a pause.
        entry.StopReason = null;
        entry.ErrorMessage = null;
        entry.Status = DownloadStatus.Queued;
        RaiseQueueChanged();
        // Started here rather than on the thread pool, so downloads take free slots in the order they were queued.
        _ = RunAsync(entry, entry.Transfer.Token);
    }

    private async Task RunAsync(Entry entry, CancellationToken cancellationToken)
    {
        var hasSlot = false;
        try
        {
            // Waiting with the entry's token lets a pause or cancel take a still-queued entry out
            // of line.
            await _slots.WaitAsync(cancellationToken).ConfigureAwait(false);
            // Set only after WaitAsync succeeds, so an entry stopped while it was waiting does not
            // release a slot it never took.
            hasSlot = true;
            entry.Status = DownloadStatus.Downloading;
            RaiseQueueChanged();
            await TransferAsync(entry, cancellationToken).ConfigureAwait(false);
            Finish(entry, DownloadStatus.Completed, null);
            entry.Completion.TrySetResult();
        }
        catch (OperationCanceledException) when (entry.StopReason is { } reason)
        {
            Finish(entry, reason, null);
            if (reason == DownloadStatus.Canceled)
            {
                DeletePartFile(entry);
                entry.Completion.TrySetCanceled();
            }
        }
        catch (Exception exception)
        {
            logger.LogWarning(exception, "Download of {Url} failed.", entry.Url);
            Finish(entry, DownloadStatus.Failed, exception.Message);
            entry.Completion.TrySetException(exception);
        }
        finally
        {
            if (hasSlot)
            {
                _slots.Release();
            }
        }
    }

    private async Task TransferAsync(Entry entry, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(entry.DestinationPath))!);
        var partPath = entry.DestinationPath + ".part";
        // A leftover part file from a paused or failed run sets the resume offset; the header
        // becomes "bytes=N-".
        var existing = File.Exists(partPath) ? new FileInfo(partPath).Length : 0;
        using var request = new HttpRequestMessage(HttpMethod.Get, entry.Url);
        if (existing > 0)
        {
            request.Headers.Range = new RangeHeaderValue(existing, null);
        }

        using var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // A server that ignores the range sends the whole file again.
        var append = existing > 0 && response.StatusCode == System.Net.HttpStatusCode.PartialContent;
        entry.DownloadedBytes = append ? existing : 0;
        // For a 206 reply, Content-Length counts only the remaining bytes. For example, with 1000
        // bytes already on disk and a Content-Length of 4000, the total is 5000. Without the
        // header the total stays unknown.
        entry.TotalBytes = response.Content.Headers.ContentLength is { } length ? length + entry.DownloadedBytes : null;
        await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
        await using (var target = new FileStream(partPath, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None))
        {
            var buffer = new byte[81920];
            // The caller's progress gets every chunk, but QueueChanged fires at most about every
            // 250 ms, which keeps the list view from refreshing on each 80 KB read.
            var lastReport = DateTime.UtcNow;
            int read;
            while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                entry.DownloadedBytes += read;
                entry.Progress?.Report(new DownloadProgress(entry.DownloadedBytes, entry.TotalBytes));
                if (DateTime.UtcNow - lastReport > TimeSpan.FromMilliseconds(250))
                {
                    lastReport = DateTime.UtcNow;
                    RaiseQueueChanged();
                }
            }
        }

        if (entry.Sha1 is { Length: > 0 } expected)
        {
            // The hash covers the whole part file, including bytes kept from an earlier run.
            await using var written = File.OpenRead(partPath);
            var actual = Convert.ToHexStringLower(await SHA1.HashDataAsync(written, cancellationToken).ConfigureAwait(false));
            if (!actual.Equals(expected, StringComparison.OrdinalIgnoreCase))
            {
                // The read handle is closed first so the file can be deleted; the next attempt
                // then starts from zero.
                written.Close();
                File.Delete(partPath);
                throw new InvalidDataException($"{Path.GetFileName(entry.DestinationPath)} is damaged (SHA-1 {actual}, expected {expected}).");
            }
        }

        // The file only reaches its final name after it has been fully written and checked.
        File.Move(partPath, entry.DestinationPath, overwrite: true);
    }

    private void Finish(Entry entry, DownloadStatus status, string? errorMessage)
    {
        entry.Status = status;
        entry.ErrorMessage = errorMessage;
        RaiseQueueChanged();
    }

    private static void DeletePartFile(Entry entry)
    {
        try
        {
            // A missing file is not an error for File.Delete; an IOException, for example from a
            // locked file, is ignored so the cancel still completes.
            File.Delete(entry.DestinationPath + ".part");
        }
        catch (IOException)
        {
        }
    }

    private void RaiseQueueChanged()
    {
        try
        {
            QueueChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception exception)
        {
            // The event is raised from transfer threads; a failing subscriber must not fail the
            // download itself.
            logger.LogWarning(exception, "A download queue subscriber failed.");
        }
    }

    /// <summary>
    /// Continuations run asynchronously so the awaiting caller does not resume inline inside
    /// RunAsync before the finally block releases the slot.
    /// </summary>
    private static TaskCompletionSource NewCompletion() => new(TaskCreationOptions.RunContinuationsAsynchronously);

    private sealed class Entry(
        Guid id,
        string url,
        string destinationPath,
        string? sha1,
        IProgress<DownloadProgress>? progress)
    {
        public Guid Id { get; } = id;
        public string Url { get; } = url;
        public string DestinationPath { get; } = destinationPath;
        public string? Sha1 { get; } = sha1;
        public IProgress<DownloadProgress>? Progress { get; } = progress;
        /// <summary>
        /// Settable because RetryAsync swaps in a new completion for each retry.
        /// </summary>
        public TaskCompletionSource Completion { get; set; } = NewCompletion();
        public CancellationTokenSource? Transfer { get; set; }
        /// <summary>
        /// Paused or Canceled while a stop requested by this class is pending; null means a
        /// cancellation is treated as a failure.
        /// </summary>
        public DownloadStatus? StopReason { get; set; }
        public DownloadStatus Status { get; set; } = DownloadStatus.Queued;
        public long DownloadedBytes { get; set; }
        /// <summary>
        /// Null when the response had no Content-Length.
        /// </summary>
        public long? TotalBytes { get; set; }
        public string? ErrorMessage { get; set; }
    }
}
