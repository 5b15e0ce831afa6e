/*
 * Keeps server profiles that are either tied to an instance or global. It pings them, syncs them
 * with an instance and imports them from an instance.
 */
using NovaLauncher.Application.Models;
using NovaLauncher.Domain.Entities;

namespace NovaLauncher.Application.Interfaces;

public interface IServerProfileService
{
    /// <summary>
    /// Takes a nullable instance id and an includeGlobal flag; PingAllAsync takes the same pair, so
    /// it can cover the same set of servers.
    /// </summary>
    Task<IReadOnlyList<ServerProfileSummary>> GetServersAsync(
        Guid? instanceId,
        bool includeGlobal,
        CancellationToken cancellationToken = default);

    Task<ServerProfileSummary> SaveAsync(
        ServerProfileSaveRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the updated summary, so callers get the new state in the answer.
    /// </summary>
    Task<ServerProfileSummary> ToggleFavoriteAsync(Guid serverId, CancellationToken cancellationToken = default);

    /// <summary>
    /// The caller sets the timeout for each ping.
    /// </summary>
    Task<ServerProfileStatusResult> PingAsync(
        Guid serverId,
        TimeSpan timeout,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ServerProfileStatusResult>> PingAllAsync(
        Guid? instanceId,
        bool includeGlobal,
        TimeSpan timeout,
        CancellationToken cancellationToken = default);

    Task DeleteAsync(Guid serverId, CancellationToken cancellationToken = default);

    Task<ServerSyncResult> SyncInstanceServersAsync(
        MinecraftInstance instance,
        CancellationToken cancellationToken = default);

    Task<ServerImportResult> ImportFromInstanceAsync(
        MinecraftInstance instance,
        CancellationToken cancellationToken = default);
}
