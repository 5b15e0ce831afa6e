/*
 * Detects the available Java runtimes and returns them as one list.
 */
using NovaLauncher.Domain.Entities;

namespace NovaLauncher.Application.Interfaces;

public interface IJavaRuntimeService
{
    Task<IReadOnlyList<JavaRuntime>> DetectAsync(CancellationToken cancellationToken = default);
}
