/*
 * Imported world summary together with a count of its files.
 */
namespace NovaLauncher.Application.Models;

public sealed record WorldImportResult(InstalledWorldSummary World, int FileCount);
