/*
 * Wraps the CurseForge endpoints for project details, search, file lists and single files. Every
 * request goes through GetAsync, which adds the API key header, checks the status and reads JSON
 * with web naming rules; private response records are then mapped to the application's models.
 * Search turns the launcher's project type, loader, sort and category text into CurseForge ids.
 * Category lists are fetched once per class id and kept in _categories for the lifetime of the
 * instance. With no key configured, calls throw InvalidOperationException before anything is sent.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Options;
using NovaLauncher.Application.Interfaces;
using NovaLauncher.Application.Models;
using NovaLauncher.Domain.Enums;
using NovaLauncher.Infrastructure.Configuration;

namespace NovaLauncher.Infrastructure.Community;

/// <summary>
/// CurseForge Core API v1 at <see cref="LauncherOptions.CurseForgeApiUrl" />, with the
/// <c>x-api-key</c> header from <see cref="LauncherOptions.CurseForgeApiKey" />. Errors are not caught.
/// </summary>
public sealed class CurseForgeClient(HttpClient httpClient, IOptions<LauncherOptions> options) : ICurseForgeClient
{
    /// <summary>
    /// Sent as gameId with both search and category requests.
    /// </summary>
    private const int MinecraftGameId = 432;
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Category lists per class id; access is locked, but two concurrent misses can both fetch, and
    /// the later write replaces the earlier one.
    /// </summary>
    private readonly Dictionary<int, IReadOnlyList<CategoryResponse>> _categories = [];

    /// <summary>
    /// Trimming the trailing slash keeps "/mods/..." paths from doubling it.
    /// </summary>
    private string BaseUrl => options.Value.CurseForgeApiUrl.TrimEnd('/');

    public async Task<CurseForgeProjectSummary> GetProjectAsync(
        int modId,
        CancellationToken cancellationToken = default)
    {
        // A failure here propagates; only an HTTP failure of the description request is absorbed
        // below.
        var mod = (await GetAsync<DataResponse<ModResponse>>($"{BaseUrl}/mods/{modId}", cancellationToken).ConfigureAwait(false)).Data;
        string? body;
        try
        {
            body = (await GetAsync<DataResponse<string>>($"{BaseUrl}/mods/{modId}/description", cancellationToken).ConfigureAwait(false)).Data;
        }
        catch (HttpRequestException)
        {
            // The summary still describes the project when the long description is unavailable.
            body = null;
        }

        // Mod is only the fallback, so a recognised ClassId in the answer decides the type.
        var summary = ToSummary(mod, ModProjectType.Mod);
        return new CurseForgeProjectSummary(
            summary.Title,
            summary.Description,
            body,
            summary.Author,
            summary.Downloads,
            summary.Categories,
            summary.Versions,
            summary.IconUrl,
            summary.WebsiteUrl,
            (mod.Screenshots ?? []).Select(image => new CurseForgeProjectImage(image.Title, image.Description, image.Url, image.ThumbnailUrl)).ToList());
    }

    public async Task<CommunityProjectSearchResult> SearchProjectsAsync(
        CommunityProjectSearchRequest request,
        CancellationToken cancellationToken = default)
    {
        var classId = ToClassId(request.ProjectType);
        // pageSize is clamped to 1..50, so a Limit of 100 asks for 50 and the page can be shorter
        // than requested; sort order is always descending.
        var url = $"{BaseUrl}/mods/search?gameId={MinecraftGameId}&classId={classId}" +
            $"&searchFilter={Uri.EscapeDataString(request.Query ?? string.Empty)}" +
            $"&sortField={ToSortField(request.SortOption)}&sortOrder=desc" +
            $"&index={Math.Max(0, request.Offset)}&pageSize={Math.Clamp(request.Limit, 1, 50)}";
        if (!string.IsNullOrWhiteSpace(request.MinecraftVersion))
        {
            url += "&gameVersion=" + Uri.EscapeDataString(request.MinecraftVersion.Trim());
        }

        // Loaders without a mapping, and a null loader, add no filter.
        if (ToModLoaderType(request.LoaderType) is { } modLoaderType)
        {
            url += "&modLoaderType=" + modLoaderType;
        }

        if (!string.IsNullOrWhiteSpace(request.CategoryFacet))
        {
            // An unmatched category returns an empty result without running the search.
            var categoryId = await FindCategoryIdAsync(classId, request.CategoryFacet, cancellationToken).ConfigureAwait(false);
            if (categoryId is null)
            {
                // CurseForge has no such category for this class, so nothing there can match it.
                return new CommunityProjectSearchResult([], 0);
            }

            url += "&categoryId=" + categoryId;
        }

        var response = await GetAsync<SearchResponse>(url, cancellationToken).ConfigureAwait(false);
        // A missing data list gives no hits, and missing pagination gives a total of 0.
        return new CommunityProjectSearchResult(
            (response.Data ?? []).Select(mod => ToSummary(mod, request.ProjectType)).ToList(),
            response.Pagination?.TotalCount ?? 0);
    }

    public async Task<IReadOnlyList<CurseForgeFile>> GetFilesAsync(
        int modId,
        string? minecraftVersion = null,
        LoaderType? loader = null,
        CancellationToken cancellationToken = default)
    {
        var filters = new List<string>();
        if (!string.IsNullOrWhiteSpace(minecraftVersion))
        {
            filters.Add("gameVersion=" + Uri.EscapeDataString(minecraftVersion.Trim()));
        }

        if (ToModLoaderType(loader) is { } modLoaderType)
        {
            filters.Add("modLoaderType=" + modLoaderType);
        }

        // The query string is added only when filters exist, e.g.
        // "/mods/7/files?gameVersion=1.20.1&modLoaderType=4".
        var url = $"{BaseUrl}/mods/{modId}/files" + (filters.Count == 0 ? string.Empty : "?" + string.Join('&', filters));
        var response = await GetAsync<DataResponse<List<FileResponse>>>(url, cancellationToken).ConfigureAwait(false);
        // Files are returned newest first by FileDate.
        return (response.Data ?? []).Select(file => ToFile(file, modId)).OrderByDescending(file => file.FileDate).ToList();
    }

    public async Task<CurseForgeFile> GetFileAsync(int modId, int fileId, CancellationToken cancellationToken = default)
    {
        var response = await GetAsync<DataResponse<FileResponse>>($"{BaseUrl}/mods/{modId}/files/{fileId}", cancellationToken).ConfigureAwait(false);
        // ToFile uses the requested modId when the answer's ModId is 0.
        return ToFile(response.Data, modId);
    }

    private async Task<int?> FindCategoryIdAsync(int classId, string facet, CancellationToken cancellationToken)
    {
        IReadOnlyList<CategoryResponse>? categories;
        // The lock covers only the dictionary access; the HTTP request runs outside it.
        lock (_categories)
        {
            _categories.TryGetValue(classId, out categories);
        }

        if (categories is null)
        {
            var response = await GetAsync<DataResponse<List<CategoryResponse>>>(
                    $"{BaseUrl}/categories?gameId={MinecraftGameId}&classId={classId}",
                    cancellationToken)
                .ConfigureAwait(false);
            categories = response.Data ?? [];
            lock (_categories)
            {
                _categories[classId] = categories;
            }
        }

        // Category names differ between the hosts ("worldgen" / "world-gen", "library" / "API and
        // Library"), so letters and digits are compared and one may contain the other.
        var key = Normalize(facet);
        // Names or keys shorter than three characters never match; the first matching category in
        // the returned order wins, and null means none matched.
        return categories.FirstOrDefault(category =>
                new[] { Normalize(category.Slug), Normalize(category.Name) }.Any(name =>
                    name.Length >= 3 && key.Length >= 3 && (name.Contains(key) || key.Contains(name))))
            ?.Id;
    }

    private async Task<T> GetAsync<T>(string url, CancellationToken cancellationToken)
    {
        var apiKey = options.Value.CurseForgeApiKey;
        // The key is checked before every request, so no call is sent without it.
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            throw new InvalidOperationException("No CurseForge API key is set.");
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Add("x-api-key", apiKey.Trim());
        using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // A JSON null body throws InvalidDataException that names the URL.
        return await response.Content.ReadFromJsonAsync<T>(JsonOptions, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidDataException("CurseForge returned an empty answer for " + url);
    }

    /// <summary>
    /// The id becomes an invariant-culture string, the first author's name is used, category names
    /// fall back to slugs, game versions are taken distinct from the latest file indexes, and the
    /// double download count is clamped to the int range.
    /// </summary>
    private static CommunityProjectSummary ToSummary(ModResponse mod, ModProjectType fallbackType) =>
        new(
            mod.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
            mod.Slug ?? string.Empty,
            mod.Name ?? string.Empty,
            mod.Summary ?? string.Empty,
            FromClassId(mod.ClassId) ?? fallbackType,
            mod.Authors?.FirstOrDefault()?.Name ?? string.Empty,
            (mod.Categories ?? []).Select(category => category.Name ?? category.Slug ?? string.Empty).Where(name => name.Length > 0).ToList(),
            (mod.LatestFilesIndexes ?? []).Select(index => index.GameVersion).OfType<string>().Distinct().ToList(),
            (int)Math.Clamp(mod.DownloadCount, 0, int.MaxValue),
            mod.Logo?.Url,
            CommunityProjectSource.CurseForge,
            mod.Links?.WebsiteUrl);

    /// <summary>
    /// The display name falls back to the file name, and the hash is the first entry whose Algo is
    /// 1, or null.
    /// </summary>
    private static CurseForgeFile ToFile(FileResponse file, int modId) =>
        new(
            file.Id,
            file.ModId == 0 ? modId : file.ModId,
            file.DisplayName ?? file.FileName ?? string.Empty,
            file.FileName ?? string.Empty,
            file.DownloadUrl,
            file.GameVersions ?? [],
            file.FileDate,
            (file.Dependencies ?? []).Select(dependency => new CurseForgeFileDependency(dependency.ModId, dependency.RelationType)).ToList(),
            file.Hashes?.FirstOrDefault(hash => hash.Algo == 1)?.Value);

    /// <summary>
    /// Unlisted types, including ShaderPack, map to 6, which FromClassId reads back as Mod.
    /// </summary>
    private static int ToClassId(ModProjectType type) => type switch
    {
        ModProjectType.ResourcePack => 12,
        ModProjectType.Modpack => 4471,
        _ => 6
    };

    private static ModProjectType? FromClassId(int? classId) => classId switch
    {
        6 => ModProjectType.Mod,
        12 => ModProjectType.ResourcePack,
        4471 => ModProjectType.Modpack,
        _ => null
    };

    private static int? ToModLoaderType(LoaderType? loader) => loader switch
    {
        LoaderType.Forge => 1,
        LoaderType.Fabric => 4,
        LoaderType.Quilt => 5,
        LoaderType.NeoForge => 6,
        _ => null
    };

    /// <summary>
    /// CurseForge sort fields: 2 popularity, 3 last updated, 6 total downloads, 11 released date.
    /// </summary>
    private static int ToSortField(string? sort) => sort switch
    {
        "downloads" => 6,
        "updated" => 3,
        "newest" => 11,
        _ => 2
    };

    /// <summary>
    /// Keeps only letters and digits, lower-cased: "API and Library" becomes "apiandlibrary", and
    /// null becomes an empty string.
    /// </summary>
    private static string Normalize(string? value) =>
        new((value ?? string.Empty).Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

    /// <summary>
    /// Matches the "data" envelope that wraps CurseForge answers.
    /// </summary>
    private sealed record DataResponse<T>(T Data);

    private sealed record SearchResponse(List<ModResponse>? Data, PaginationResponse? Pagination);

    private sealed record PaginationResponse(int TotalCount);

    /// <summary>
    /// DownloadCount is read as a double and clamped to int in ToSummary.
    /// </summary>
    private sealed record ModResponse(
        int Id,
        string? Name,
        string? Slug,
        string? Summary,
        double DownloadCount,
        ImageResponse? Logo,
        LinksResponse? Links,
        List<NameResponse>? Authors,
        List<CategoryResponse>? Categories,
        List<FileIndexResponse>? LatestFilesIndexes,
        int? ClassId,
        List<ImageResponse>? Screenshots);

    private sealed record ImageResponse(string? Title, string? Description, string? Url, string? ThumbnailUrl);

    private sealed record LinksResponse(string? WebsiteUrl);

    private sealed record NameResponse(string? Name);

    private sealed record CategoryResponse(int Id, string? Name, string? Slug);

    private sealed record FileIndexResponse(string? GameVersion);

    /// <summary>
    /// FileDate and ModId are not nullable, so missing values read as defaults; ToFile replaces a
    /// ModId of 0.
    /// </summary>
    private sealed record FileResponse(
        int Id,
        int ModId,
        string? DisplayName,
        string? FileName,
        string? DownloadUrl,
        List<string>? GameVersions,
        DateTimeOffset FileDate,
        List<DependencyResponse>? Dependencies,
        List<HashResponse>? Hashes);

    private sealed record DependencyResponse(int ModId, int RelationType);

    private sealed record HashResponse(string? Value, int Algo);
}
