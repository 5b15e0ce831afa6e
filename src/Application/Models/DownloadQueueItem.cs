/*
 * Immutable snapshot of one download entry: source, destination, status, byte counts and optional
 * error.
 */
using NovaLauncher.Domain.Enums;

namespace NovaLauncher.Application.Models;

public sealed record DownloadQueueItem(
    Guid Id,
    string Url,
    string FileName,
    string DestinationPath,
    DownloadStatus Status,
    long DownloadedBytes,
    long? TotalBytes,
    string? ErrorMessage);
