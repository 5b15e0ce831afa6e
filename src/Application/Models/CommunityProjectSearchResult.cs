/*
 * Holds one page of search hits, the total hit count and an optional warning.
 */
namespace NovaLauncher.Application.Models;

public sealed record CommunityProjectSearchResult(
    IReadOnlyList<CommunityProjectSummary> Hits,
    int TotalHits,
    string? WarningMessage = null);
