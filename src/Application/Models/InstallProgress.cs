/*
 * Immutable install progress report; percent and byte counts default to zero, total bytes to null.
 */
namespace NovaLauncher.Application.Models;

public sealed record InstallProgress(
    string Stage,
    string? FileName,
    int CompletedSteps,
    int TotalSteps,
    double Percent = 0,
    long DownloadedBytes = 0,
    long? TotalBytes = null);
