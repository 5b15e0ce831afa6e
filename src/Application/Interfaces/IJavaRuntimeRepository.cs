/*
 * Gives read access to the known Java runtimes as one list.
 */
using NovaLauncher.Domain.Entities;

namespace NovaLauncher.Application.Interfaces;

public interface IJavaRuntimeRepository
{
    Task<IReadOnlyList<JavaRuntime>> GetAllAsync(CancellationToken cancellationToken = default);
}
