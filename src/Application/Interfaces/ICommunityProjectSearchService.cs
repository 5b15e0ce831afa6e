/*
 * Searches community projects with one request object and returns a page of hits together with a
 * total count.
 */
using NovaLauncher.Application.Models;

namespace NovaLauncher.Application.Interfaces;

public interface ICommunityProjectSearchService
{
    Task<CommunityProjectSearchResult> SearchAsync(
        CommunityProjectSearchRequest request,
        CancellationToken cancellationToken = default);
}
