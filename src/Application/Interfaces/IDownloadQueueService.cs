/*
 * Lists recent download queue items and controls a single item by id (retry, pause, resume,
 * cancel).
 */
using NovaLauncher.Application.Models;

namespace NovaLauncher.Application.Interfaces;

public interface IDownloadQueueService
{
    /// <summary>
    /// A plain EventHandler carries no queue data, so listeners re-read the queue, for example with
    /// GetRecentAsync.
    /// </summary>
    event EventHandler? QueueChanged;

    Task<IReadOnlyList<DownloadQueueItem>> GetRecentAsync(int count, CancellationToken cancellationToken = default);

    Task RetryAsync(Guid id, CancellationToken cancellationToken = default);

    Task PauseAsync(Guid id, CancellationToken cancellationToken = default);

    Task ResumeAsync(Guid id, CancellationToken cancellationToken = default);

    Task CancelAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes no id, so it works on the whole queue rather than on one item.
    /// </summary>
    Task ClearFinishedAsync(CancellationToken cancellationToken = default);
}
