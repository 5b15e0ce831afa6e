/*
 * Immutable pair of bytes received so far and an optional total size.
 */
namespace NovaLauncher.Application.Models;

public sealed record DownloadProgress(long DownloadedBytes, long? TotalBytes);
