/*
 * Six states of a download, with Queued as the zero default.
 */
namespace NovaLauncher.Domain.Enums;

public enum DownloadStatus
{
    Queued,
    Downloading,
    Paused,
    Completed,
    Failed,
    Canceled
}
