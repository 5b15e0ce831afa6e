namespace NovaLauncher.Application.Models;

public sealed record WorldExportResult(string FilePath, int FileCount);
