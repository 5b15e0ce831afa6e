/*
 * One page of search hits together with the total hit count.
 */
namespace NovaLauncher.Application.Models;

public sealed record ModrinthSearchResult(IReadOnlyList<ModrinthProjectSummary> Hits, int TotalHits);
