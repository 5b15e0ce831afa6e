/*
 * Immutable result holding only the count of exported files.
 */
namespace NovaLauncher.Application.Models;

public sealed record WorldExportResult(int FileCount);
