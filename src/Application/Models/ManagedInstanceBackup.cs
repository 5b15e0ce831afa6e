/*
 * Immutable record of one backup file with its reason, size and creation time.
 */
namespace NovaLauncher.Application.Models;

public sealed record ManagedInstanceBackup(string FilePath, string Reason, long Size, DateTimeOffset CreatedAt);
