/*
 * Turns a download queue entry into an immutable display row, with a host name, a clamped
 * percentage, a formatted byte count and status flags that decide which actions apply. The flags
 * are recomputed from Status on every read.
 */
namespace NovaLauncher.App.ViewModels;

public sealed record DownloadQueueItemViewModel(
    Guid Id,
    string FileName,
    string Source,
    string DestinationPath,
    NovaLauncher.Domain.Enums.DownloadStatus Status,
    string StatusText,
    string ProgressText,
    double ProgressPercent,
    string Detail,
    string ErrorMessage)
{
    /// <summary>
    /// The three end states; Paused is not among them, so a paused row still counts as active.
    /// </summary>
    public bool IsFinished => Status is NovaLauncher.Domain.Enums.DownloadStatus.Completed
        or NovaLauncher.Domain.Enums.DownloadStatus.Failed
        or NovaLauncher.Domain.Enums.DownloadStatus.Canceled;

    public bool CanRetry => Status is NovaLauncher.Domain.Enums.DownloadStatus.Failed
        or NovaLauncher.Domain.Enums.DownloadStatus.Canceled;

    /// <summary>
    /// Paused is left out here, so CanPause and CanResume are never both true.
    /// </summary>
    public bool CanPause => Status is NovaLauncher.Domain.Enums.DownloadStatus.Queued
        or NovaLauncher.Domain.Enums.DownloadStatus.Downloading;

    public bool CanResume => Status is NovaLauncher.Domain.Enums.DownloadStatus.Paused;

    public bool CanCancel => Status is NovaLauncher.Domain.Enums.DownloadStatus.Queued
        or NovaLauncher.Domain.Enums.DownloadStatus.Downloading
        or NovaLauncher.Domain.Enums.DownloadStatus.Paused;

    public static DownloadQueueItemViewModel From(NovaLauncher.Application.Models.DownloadQueueItem item)
    {
        // If the URL is not an absolute URI, the raw string is used as the host, so Source and
        // Detail still show something.
        var host = Uri.TryCreate(item.Url, UriKind.Absolute, out var uri) ? uri.Host : item.Url;

        // Compute progress percentage: percentage = (DownloadedBytes / TotalBytes) * 100
        double progressPercent;
        if (item.TotalBytes.HasValue && item.TotalBytes.Value > 0)
        {
            // For example, 5,000 of 4,000 bytes gives 125, which is clamped to 100.
            progressPercent = Math.Clamp((item.DownloadedBytes * 100.0) / item.TotalBytes.Value, 0, 100);
        }
        else
        {
            // If TotalBytes is unknown, set to 0 for new/in-progress downloads, 100 for completed
            progressPercent = item.Status == NovaLauncher.Domain.Enums.DownloadStatus.Completed
                ? 100
                : 0;
        }

        // The pattern is false for null, so an unknown or zero size shows only the downloaded
        // count.
        var progress = item.TotalBytes is > 0
            ? $"{FormatBytes(item.DownloadedBytes)} / {FormatBytes(item.TotalBytes.Value)}"
            : FormatBytes(item.DownloadedBytes);
        // StatusText is the raw enum member name.
        var status = item.Status.ToString();
        var detail = $"{host} -> {item.DestinationPath}";
        return new DownloadQueueItemViewModel(item.Id, item.FileName, host, item.DestinationPath, item.Status, status, progress, progressPercent, detail, item.ErrorMessage ?? string.Empty);
    }

    private static string FormatBytes(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB"];
        // Negative counts show as 0 B.
        var value = (double)Math.Max(0, bytes);
        var unitIndex = 0;
        // 1,572,864 bytes becomes 1536 KB, then 1.5 MB. Sizes of 1024 GB or more stay in GB.
        while (value >= 1024d && unitIndex < units.Length - 1)
        {
            value /= 1024d;
            unitIndex++;
        }

        // Bytes show no decimals, as in "512 B"; larger units show one, as in "1.5 MB".
        return unitIndex == 0 ? $"{value:0} {units[unitIndex]}" : $"{value:0.0} {units[unitIndex]}";
    }
}
