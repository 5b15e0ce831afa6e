/*
 * Immutable wrapper around a read-only list of adapter name strings.
 */
namespace NovaLauncher.Application.Models;

public sealed record GpuAnalysisResult(IReadOnlyList<string> AdapterNames);
