/*
 * Dependency entry with optional project and version ids and its dependency type string.
 */
namespace NovaLauncher.Application.Models;

public sealed record ModrinthVersionDependency(string? ProjectId, string? VersionId, string DependencyType);
