/*
 * Immutable pair of a synced server count and a servers.dat path.
 */
namespace NovaLauncher.Application.Models;

public sealed record ServerSyncResult(int SyncedCount, string ServersDatPath);
