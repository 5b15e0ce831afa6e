/*
 * Immutable pair of counts: server entries imported and entries skipped.
 */
namespace NovaLauncher.Application.Models;

public sealed record ServerImportResult(int ImportedCount, int SkippedCount);
