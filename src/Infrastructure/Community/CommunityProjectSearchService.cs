/*
 * Runs one search across Modrinth and CurseForge and returns one page of their interleaved hits.
 * It guesses each host's start index from the offset and queries both hosts concurrently. It then
 * uses the reported totals in MergedPositions to decide which host and index fills each slot.
 * RefetchIfNeededAsync asks a host again when its first page misses those indexes. A failing host
 * turns into a warning while the other's hits are still returned, and the search throws only when
 * every host in use failed.
 */
using Microsoft.Extensions.Options;
using NovaLauncher.Application.Interfaces;
using NovaLauncher.Application.Models;
using NovaLauncher.Domain.Enums;
using NovaLauncher.Infrastructure.Configuration;

namespace NovaLauncher.Infrastructure.Community;

/// <summary>
/// Searches Modrinth and CurseForge and interleaves the hits (Modrinth, CurseForge, Modrinth ...;
/// when one host runs out the other's hits follow). Offsets count positions in that merged list,
/// so each page asks each host only for its own share. Shader packs are searched on Modrinth only.
/// </summary>
public sealed class CommunityProjectSearchService(
    IModrinthClient modrinthClient,
    ICurseForgeClient curseForgeClient,
    IOptions<LauncherOptions> options) : ICommunityProjectSearchService
{
    public async Task<CommunityProjectSearchResult> SearchAsync(
        CommunityProjectSearchRequest request,
        CancellationToken cancellationToken = default)
    {
        // A negative offset is treated as 0 and the limit as at least 1.
        var offset = Math.Max(0, request.Offset);
        var limit = Math.Max(1, request.Limit);
        var useCurseForge = request.ProjectType != ModProjectType.ShaderPack;
        string? warning = null;
        if (useCurseForge && string.IsNullOrWhiteSpace(options.Value.CurseForgeApiKey))
        {
            useCurseForge = false;
            warning = "CurseForge results are not shown: no CurseForge API key is set.";
        }

        // First guess: both hosts still have hits at this offset, so each holds half of the
        // positions before it (Modrinth takes the even ones).
        var modrinthTask = SearchModrinthAsync(request, useCurseForge ? (offset + 1) / 2 : offset, limit, cancellationToken);
        // Both tasks are started before either is awaited, so the two requests run at the same
        // time.
        var curseForgeTask = useCurseForge
            ? SearchCurseForgeAsync(request, offset / 2, limit, cancellationToken)
            : Task.FromResult<HostPage?>(null);
        // CatchAsync returns a failure as a value instead of throwing, unless the token was
        // cancelled.
        var (modrinth, modrinthError) = await CatchAsync(modrinthTask, cancellationToken).ConfigureAwait(false);
        var (curseForge, curseForgeError) = await CatchAsync(curseForgeTask, cancellationToken).ConfigureAwait(false);

        // Throws only when Modrinth failed and CurseForge either failed as well or was not
        // queried; the message includes both messages.
        if (modrinthError is not null && (curseForgeError is not null || !useCurseForge))
        {
            throw new HttpRequestException("Community search failed: " + modrinthError.Message +
                (curseForgeError is null ? string.Empty : " CurseForge: " + curseForgeError.Message), modrinthError);
        }

        // At most one host can have failed at this point, and its message replaces any earlier
        // warning.
        if (curseForgeError is not null)
        {
            warning = "CurseForge search failed: " + curseForgeError.Message;
        }
        else if (modrinthError is not null)
        {
            warning = "Modrinth search failed: " + modrinthError.Message;
        }

        // A failed host counts as having no hits, so MergedPositions sends every slot to the other
        // host.
        var modrinthTotal = modrinth?.Total ?? 0;
        var curseForgeTotal = curseForge?.Total ?? 0;
        var positions = MergedPositions(offset, limit, modrinthTotal, curseForgeTotal).ToList();

        // When one host ran out before this page the guess was wrong: ask again for the exact share.
        modrinth = await RefetchIfNeededAsync(modrinth, positions, CommunityProjectSource.Modrinth,
            (start, count) => SearchModrinthAsync(request, start, count, cancellationToken)).ConfigureAwait(false);
        // The same check for CurseForge; an exception from either second request is not caught by
        // CatchAsync and reaches the caller.
        curseForge = await RefetchIfNeededAsync(curseForge, positions, CommunityProjectSource.CurseForge,
            (start, count) => SearchCurseForgeAsync(request, start, count, cancellationToken)).ConfigureAwait(false);

        var hits = new List<CommunityProjectSummary>(positions.Count);
        // page is non-null here because a host without a page has total 0 and gets no positions.
        // Slots that fall outside the returned hits are skipped, so the page can hold fewer than
        // limit items.
        foreach (var (source, index) in positions)
        {
            var page = source == CommunityProjectSource.Modrinth ? modrinth : curseForge;
            var local = index - page!.Offset;
            if (local >= 0 && local < page.Hits.Count)
            {
                hits.Add(page.Hits[local]);
            }
        }

        // The total is the sum of both hosts' totals, which is also the length of the merged list.
        return new CommunityProjectSearchResult(hits, modrinthTotal + curseForgeTotal, warning);
    }

    /// <summary>
    /// The host and host-local index of each merged position in [offset, offset + limit): pairs
    /// alternate while both hosts have hits, then the longer list continues alone.
    /// </summary>
    private static IEnumerable<(CommunityProjectSource Source, int Index)> MergedPositions(
        int offset,
        int limit,
        int modrinthTotal,
        int curseForgeTotal)
    {
        // With totals of 3 for Modrinth and 10 for CurseForge, paired is 3: positions 0 to 5 give
        // M0 C0 M1 C1 M2 C2, position 6 gives CurseForge index 6 - 3 = 3, and the loop stops at
        // the combined total of 13.
        var paired = Math.Min(modrinthTotal, curseForgeTotal);
        for (var position = offset; position < offset + limit && position < modrinthTotal + curseForgeTotal; position++)
        {
            if (position < 2 * paired)
            {
                yield return (position % 2 == 0 ? CommunityProjectSource.Modrinth : CommunityProjectSource.CurseForge, position / 2);
            }
            else
            {
                // Reached only past 2 * paired, where the totals differ, so the host with more
                // hits takes every remaining slot.
                yield return (modrinthTotal > curseForgeTotal ? CommunityProjectSource.Modrinth : CommunityProjectSource.CurseForge, position - paired);
            }
        }
    }

    private static async Task<HostPage?> RefetchIfNeededAsync(
        HostPage? page,
        IReadOnlyList<(CommunityProjectSource Source, int Index)> positions,
        CommunityProjectSource source,
        Func<int, int, Task<HostPage?>> fetch)
    {
        // Each host's indexes come out ascending and without gaps, so it is enough to check the
        // first and last. Otherwise exactly that range is fetched, and a null answer keeps the old
        // page.
        var indexes = positions.Where(position => position.Source == source).Select(position => position.Index).ToList();
        if (page is null || indexes.Count == 0 ||
            (indexes[0] >= page.Offset && indexes[^1] < page.Offset + page.Hits.Count))
        {
            return page;
        }

        return await fetch(indexes[0], indexes.Count).ConfigureAwait(false) ?? page;
    }

    private async Task<HostPage?> SearchModrinthAsync(
        CommunityProjectSearchRequest request,
        int offset,
        int limit,
        CancellationToken cancellationToken)
    {
        var result = await modrinthClient.SearchProjectsAsync(
                new ModrinthSearchRequest(
                    request.Query,
                    request.ProjectType,
                    request.MinecraftVersion,
                    request.LoaderType,
                    request.SortOption,
                    request.CategoryFacet,
                    offset,
                    limit),
                cancellationToken)
            .ConfigureAwait(false);
        // Copies each Modrinth hit into the shared summary type and tags it with its source.
        var hits = result.Hits.Select(project => new CommunityProjectSummary(
                project.ProjectId,
                project.Slug,
                project.Title,
                project.Description,
                project.ProjectType,
                project.Author,
                project.Categories,
                project.Versions,
                project.Downloads,
                project.IconUrl,
                CommunityProjectSource.Modrinth))
            .ToList();
        return new HostPage(offset, hits, result.TotalHits);
    }

    private async Task<HostPage?> SearchCurseForgeAsync(
        CommunityProjectSearchRequest request,
        int offset,
        int limit,
        CancellationToken cancellationToken)
    {
        // The CurseForge client takes the same request with only Offset and Limit replaced, and it
        // already returns summaries.
        var result = await curseForgeClient.SearchProjectsAsync(request with { Offset = offset, Limit = limit }, cancellationToken)
            .ConfigureAwait(false);
        return new HostPage(offset, result.Hits, result.TotalHits);
    }

    private static async Task<(HostPage? Page, Exception? Error)> CatchAsync(
        Task<HostPage?> search,
        CancellationToken cancellationToken)
    {
        try
        {
            return (await search.ConfigureAwait(false), null);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            return (null, ex);
        }
    }

    /// <summary>
    /// Offset is the host-local index of Hits[0]; it converts a host index into a position in Hits.
    /// </summary>
    private sealed record HostPage(int Offset, IReadOnlyList<CommunityProjectSummary> Hits, int Total);
}
