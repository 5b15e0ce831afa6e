/*
 * Exported file path with counts of override files and indexed files.
 */
namespace NovaLauncher.Application.Models;

public sealed record ModpackExportResult(string FilePath, int OverrideFileCount, int IndexedFileCount);
