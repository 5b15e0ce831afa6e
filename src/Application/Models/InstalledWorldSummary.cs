/*
 * Immutable description of a world folder: names, path, size in bytes and last modified time.
 */
namespace NovaLauncher.Application.Models;

public sealed record InstalledWorldSummary(
    string FolderName,
    string Name,
    string DirectoryPath,
    long SizeBytes,
    DateTimeOffset LastModifiedAt);
