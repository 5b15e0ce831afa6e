/*
 * Modpack id with read-only lists of restored and deleted files.
 */
namespace NovaLauncher.Application.Models;

public sealed record ModpackRollbackResult(
    Guid ModpackId,
    IReadOnlyList<string> RestoredFiles,
    IReadOnlyList<string> DeletedFiles);
