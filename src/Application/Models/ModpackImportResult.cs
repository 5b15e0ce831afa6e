/*
 * Imported modpack entity with read-only lists of imported and downloaded files as strings.
 */
using NovaLauncher.Domain.Entities;

namespace NovaLauncher.Application.Models;

public sealed record ModpackImportResult(
    Modpack Modpack,
    IReadOnlyList<string> ImportedFiles,
    IReadOnlyList<string> DownloadedFiles);
