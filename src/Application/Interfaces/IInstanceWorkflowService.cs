/*
 * Manages the launcher's instances: listing and filtering, creating, updating and deleting them,
 * and tracking which one is selected. It also records status and last play. AnalyzeUpdateAsync
 * takes the same request as UpdateAsync, so a change can be inspected before it is applied.
 */
using NovaLauncher.Application.Models;
using NovaLauncher.Domain.Entities;
using NovaLauncher.Domain.Enums;

namespace NovaLauncher.Application.Interfaces;

public interface IInstanceWorkflowService
{
    /// <summary>
    /// The result is nullable, so callers must handle having no selected instance.
    /// </summary>
    Task<MinecraftInstance?> GetSelectedAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Filters by search text and an optional loader type.
    /// </summary>
    Task<IReadOnlyList<InstanceSummary>> GetInstancesAsync(
        string searchText,
        LoaderType? loaderType,
        CancellationToken cancellationToken = default);

    Task<MinecraftInstance> CreateAsync(InstanceCreateRequest request, CancellationToken cancellationToken = default);

    Task SelectAsync(Guid instanceId, CancellationToken cancellationToken = default);

    Task<InstanceUpdateAnalysis> AnalyzeUpdateAsync(
        Guid instanceId,
        InstanceUpdateRequest request,
        CancellationToken cancellationToken = default);

    Task<MinecraftInstance> UpdateAsync(
        Guid instanceId,
        InstanceUpdateRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes only an id, unlike the create and update calls, which take request objects.
    /// </summary>
    Task DeleteConfigurationAsync(Guid instanceId, CancellationToken cancellationToken = default);

    /// <summary>
    /// The result is nullable, so callers must handle an id that matches no instance.
    /// </summary>
    Task<MinecraftInstance?> GetByIdAsync(Guid instanceId, CancellationToken cancellationToken = default);

    Task SetStatusAsync(Guid instanceId, InstanceStatus status, CancellationToken cancellationToken = default);

    /// <summary>
    /// Records now as the instance's LastPlayedAt.
    /// </summary>
    Task MarkPlayedAsync(Guid instanceId, CancellationToken cancellationToken = default);
}
