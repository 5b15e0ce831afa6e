// Stand-in for the Modrinth API v2, the CurseForge Core API v1 (answers only the key "stub-key"),
// their file hosts, and a LibreTranslate-compatible translation service (a small English to
// Vietnamese word list). Answers in their shapes over the catalog in CommunityCatalog.cs.
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace NovaLauncher.Stubs;

public static class CommunityRoutes
{
    public const string ModrinthPath = "/modrinth/v2";
    public const string CurseForgePath = "/curseforge/v1";
    public const string TranslatePath = "/translate";
    public const string CurseForgeKey = "stub-key";

    /// <summary>
    /// Loader types 2 and 3 (Cauldron and LiteLoader) are missing here, so asking for them does not
    /// narrow a search or file list by loader, while CurseForge filters on them.
    /// </summary>
    private static readonly Dictionary<int, string> CurseForgeLoaders = new()
    {
        [1] = "Forge",
        [4] = "Fabric",
        [5] = "Quilt",
        [6] = "NeoForge"
    };

    private static readonly Dictionary<string, string> Vietnamese = new(StringComparer.OrdinalIgnoreCase)
    {
        ["a"] = "một", ["adventure"] = "phiêu lưu", ["and"] = "và", ["beautiful"] = "đẹp", ["better"] = "tốt hơn",
        ["bigger"] = "lớn hơn", ["blocks"] = "khối", ["caves"] = "hang động", ["clean"] = "gọn gàng", ["code"] = "mã",
        ["common"] = "chung", ["crisp"] = "sắc nét", ["deeper"] = "sâu hơn", ["faster"] = "nhanh hơn", ["feel"] = "cảm giác",
        ["for"] = "cho", ["frames"] = "khung hình", ["friends"] = "bạn bè", ["game"] = "trò chơi", ["island"] = "đảo",
        ["library"] = "thư viện", ["light"] = "ánh sáng", ["modpack"] = "gói mod", ["mods"] = "các mod", ["more"] = "nhiều hơn",
        ["new"] = "mới", ["night"] = "đêm", ["of"] = "của", ["ores"] = "quặng", ["rendering"] = "kết xuất",
        ["shadows"] = "bóng đổ", ["shared"] = "dùng chung", ["sky"] = "bầu trời", ["smooth"] = "mượt", ["soft"] = "mềm",
        ["textures"] = "kết cấu", ["warm"] = "ấm", ["with"] = "với", ["works"] = "hoạt động", ["world"] = "thế giới"
    };

    public static void Register(RouteTable routes)
    {
        routes
            .MapGet(ModrinthPath + "/search", ModrinthSearch)
            .MapGet(ModrinthPath + "/project/{id}", request => WithModrinthProject(request, project => StubResponse.Json(ModrinthProjectJson(project, request.BaseUrl))))
            .MapGet(ModrinthPath + "/project/{id}/version", ModrinthVersions)
            .MapGet(ModrinthPath + "/version/{id}", ModrinthVersion)
            .MapGet(CurseForgePath + "/mods/search", request => WithKey(request, CurseForgeSearch))
            .MapGet(CurseForgePath + "/mods/{id}", request => WithCurseForgeProject(request, project => new { data = CurseForgeModJson(project, request.BaseUrl) }))
            .MapGet(CurseForgePath + "/mods/{id}/description", request => WithCurseForgeProject(request, project => new { data = project.DescriptionHtml(request.BaseUrl) }))
            .MapGet(CurseForgePath + "/mods/{id}/files", request => WithCurseForgeProject(request, project => CurseForgeFiles(request, project)))
            .MapGet(CurseForgePath + "/mods/{id}/files/{fileId}", request => WithCurseForgeProject(request, project =>
                project.Files.FirstOrDefault(file => file.Id.ToString(CultureInfo.InvariantCulture) == request["fileId"]) is { } file
                    ? new { data = CurseForgeFileJson(project, file, request.BaseUrl) }
                    : null))
            .MapGet(CurseForgePath + "/categories", request => WithKey(request, CurseForgeCategories))
            .MapGet("/files/modrinth/{versionId}/{fileName}", ModrinthFile)
            .MapGet("/files/curseforge/{fileId}/{fileName}", CurseForgeFile)
            .MapGet("/files/images/{name}", Image)
            .MapPost(TranslatePath, Translate);
    }

    private static StubResponse ModrinthSearch(StubRequest request)
    {
        string[][] facets;
        try
        {
            facets = JsonSerializer.Deserialize<string[][]>(request.Query["facets"] ?? "[]") ?? [];
        }
        catch (JsonException)
        {
            return StubResponse.Json(new { error = "invalid_input", description = "facets is not a JSON array of arrays" }, 400);
        }

        var words = Words(request.Query["query"]);
        var matches = CommunityCatalog.ModrinthProjects
            .Where(project => MatchesWords(words, project.Title, project.Slug, project.Description))
            .Where(project => facets.All(group => group.Any(facet => FacetMatches(project, facet))));
        // The "follows" index falls through to relevance here, while Modrinth sorts it by follower
        // count.
        matches = request.Query["index"] switch
        {
            "downloads" => matches.OrderByDescending(project => project.Downloads),
            "updated" => matches.OrderByDescending(project => project.Updated, StringComparer.Ordinal),
            "newest" => matches.OrderByDescending(project => project.Created, StringComparer.Ordinal),
            _ => matches.OrderByDescending(project => Relevance(words, project.Title, project.Slug)).ThenByDescending(project => project.Downloads)
        };
        var all = matches.ToList();
        var offset = IntQuery(request, "offset", 0);
        var limit = Math.Clamp(IntQuery(request, "limit", 10), 0, 100);
        return StubResponse.Json(new
        {
            hits = all.Skip(offset).Take(limit).Select(project => new
            {
                project_id = project.Id,
                project_type = project.ProjectType,
                slug = project.Slug,
                author = project.Author,
                title = project.Title,
                description = project.Description,
                categories = project.Categories.Concat(project.Loaders).ToArray(),
                versions = project.GameVersions,
                downloads = project.Downloads,
                icon_url = $"{request.BaseUrl}/files/images/{project.Slug}-icon.png"
            }),
            offset,
            limit,
            total_hits = all.Count
        });
    }

    /// <summary>
    /// Only the project_type, versions and categories facets can match here. Any other facet
    /// Modrinth accepts, such as client_side, never matches, so a group holding only such facets
    /// empties the results.
    /// </summary>
    private static bool FacetMatches(ModrinthStubProject project, string facet)
    {
        var separator = facet.IndexOf(':');
        if (separator < 0)
        {
            return false;
        }

        var value = facet[(separator + 1)..];
        return facet[..separator] switch
        {
            "project_type" => project.ProjectType == value,
            "versions" => project.GameVersions.Contains(value),
            "categories" => project.Categories.Contains(value) || project.Loaders.Contains(value),
            _ => false
        };
    }

    /// <summary>
    /// client_side is always "required" and server_side depends only on the project type, while
    /// Modrinth gives each project's own values. Fields such as team and license are absent here.
    /// </summary>
    private static object ModrinthProjectJson(ModrinthStubProject project, string baseUrl) => new
    {
        id = project.Id,
        slug = project.Slug,
        project_type = project.ProjectType,
        title = project.Title,
        description = project.Description,
        body = project.Body(baseUrl),
        categories = project.Categories,
        client_side = "required",
        server_side = project.ProjectType is "mod" or "modpack" ? "optional" : "unsupported",
        downloads = project.Downloads,
        icon_url = $"{baseUrl}/files/images/{project.Slug}-icon.png",
        source_url = $"https://git.example.org/{project.Author}/{project.Slug}",
        issues_url = $"https://git.example.org/{project.Author}/{project.Slug}/issues",
        wiki_url = (string?)null,
        game_versions = project.GameVersions,
        loaders = project.Loaders,
        versions = project.Versions.Select(version => ModrinthStubProject.VersionId(project, version)),
        gallery = project.GalleryTitles.Select((title, index) => new
        {
            url = $"{baseUrl}/files/images/{project.Slug}-{index + 1}.png",
            featured = index == 0,
            title,
            description = title + " in the game."
        })
    };

    private static StubResponse ModrinthVersions(StubRequest request) => WithModrinthProject(request, project =>
    {
        string[]? loaders;
        string[]? gameVersions;
        try
        {
            loaders = request.Query["loaders"] is { } loaderJson ? JsonSerializer.Deserialize<string[]>(loaderJson) : null;
            gameVersions = request.Query["game_versions"] is { } versionJson ? JsonSerializer.Deserialize<string[]>(versionJson) : null;
        }
        catch (JsonException)
        {
            return StubResponse.Json(new { error = "invalid_input", description = "loaders and game_versions are JSON arrays" }, 400);
        }

        return StubResponse.Json(project.Versions
            .Where(version => loaders is null || version.Loaders.Intersect(loaders).Any())
            .Where(version => gameVersions is null || version.GameVersions.Intersect(gameVersions).Any())
            .OrderByDescending(version => version.Published, StringComparer.Ordinal)
            .Select(version => ModrinthVersionJson(project, version, request.BaseUrl)));
    });

    private static StubResponse ModrinthVersion(StubRequest request) =>
        CommunityCatalog.FindModrinthVersion(request["id"]) is var (project, version)
            ? StubResponse.Json(ModrinthVersionJson(project, version, request.BaseUrl))
            : StubResponse.Json(new { error = "not_found", description = "the requested version does not exist" }, 404);

    private static object ModrinthVersionJson(ModrinthStubProject project, ModrinthStubVersion version, string baseUrl)
    {
        var versionId = ModrinthStubProject.VersionId(project, version);
        var bytes = CommunityCatalog.ModrinthFile(project, version, baseUrl);
        var fileName = project.FileName(version);
        // version_type is always "release", and every dependency is required with no version_id.
        // Modrinth also serves beta and alpha versions and optional, incompatible or embedded
        // dependencies.
        return new
        {
            id = versionId,
            project_id = project.Id,
            name = $"{project.Title} {version.VersionNumber}",
            version_number = version.VersionNumber,
            version_type = "release",
            game_versions = version.GameVersions,
            loaders = version.Loaders,
            date_published = version.Published,
            changelog = $"{project.Title} {version.VersionNumber}.",
            files = new[]
            {
                new
                {
                    hashes = new { sha1 = StubFiles.Sha1(bytes), sha512 = CommunityCatalog.Sha512(bytes) },
                    url = $"{baseUrl}/files/modrinth/{versionId}/{fileName}",
                    filename = fileName,
                    primary = true,
                    size = bytes.Length
                }
            },
            dependencies = (version.Requires ?? []).Select(projectId => new
            {
                version_id = (string?)null,
                project_id = projectId,
                dependency_type = "required"
            })
        };
    }

    private static StubResponse CurseForgeSearch(StubRequest request)
    {
        var words = Words(request.Query["searchFilter"]);
        var fileMatches = CurseForgeFileFilter(request);
        var matches = CurseForgeProjectsFor(request)
            .Where(project => MatchesWords(words, project.Name, project.Slug, project.Summary))
            .Where(project => project.Files.Any(fileMatches));
        if (request.Query["categoryId"] is { Length: > 0 })
        {
            var categoryId = IntQuery(request, "categoryId", 0);
            matches = matches.Where(project => project.CategoryIds.Contains(categoryId));
        }

        // Only sort fields 3 (last updated), 4 (name) and 11 (release date) are kept here.
        // Featured, popularity, author, rating and every other field sort by download count.
        Func<CurseForgeStubProject, string> key = IntQuery(request, "sortField", 1) switch
        {
            3 => project => project.Updated,
            4 => project => project.Name,
            11 => project => project.Created,
            _ => project => project.Downloads.ToString("D12", CultureInfo.InvariantCulture)
        };
        var sorted = (request.Query["sortOrder"] == "asc"
            ? matches.OrderBy(key, StringComparer.Ordinal)
            : matches.OrderByDescending(key, StringComparer.Ordinal)).ToList();
        var index = IntQuery(request, "index", 0);
        var pageSize = Math.Clamp(IntQuery(request, "pageSize", 50), 0, 50);
        var page = sorted.Skip(index).Take(pageSize).ToList();
        return StubResponse.Json(new
        {
            data = page.Select(project => CurseForgeModJson(project, request.BaseUrl)),
            pagination = new { index, pageSize, resultCount = page.Count, totalCount = sorted.Count }
        });
    }

    /// <summary>
    /// The gameVersion and modLoaderType query filters; a missing one matches every file.
    /// </summary>
    private static Func<CurseForgeStubFile, bool> CurseForgeFileFilter(StubRequest request)
    {
        var gameVersion = request.Query["gameVersion"];
        var loader = CurseForgeLoaders.GetValueOrDefault(IntQuery(request, "modLoaderType", 0));
        return file => (string.IsNullOrEmpty(gameVersion) || file.GameVersions.Contains(gameVersion)) &&
                       (loader is null || file.GameVersions.Contains(loader));
    }

    private static IEnumerable<CurseForgeStubProject> CurseForgeProjectsFor(StubRequest request)
    {
        // Any gameId other than 432, the Minecraft id, gives no projects here, while CurseForge
        // serves other games too.
        var gameId = IntQuery(request, "gameId", 432);
        var classId = IntQuery(request, "classId", 0);
        return CommunityCatalog.CurseForgeProjects.Where(project => gameId == 432 && (classId == 0 || project.ClassId == classId));
    }

    private static StubResponse CurseForgeCategories(StubRequest request)
    {
        var classId = IntQuery(request, "classId", 0);
        return StubResponse.Json(new
        {
            data = CommunityCatalog.CurseForgeCategories
                .Where(category => IntQuery(request, "gameId", 432) == 432 && (classId == 0 || category.ClassId == classId))
                .Select(category => CategoryJson(category.Id))
        });
    }

    private static object CategoryJson(int id)
    {
        var category = CommunityCatalog.CurseForgeCategories.Single(candidate => candidate.Id == id);
        return new { id, gameId = 432, name = category.Name, slug = category.Slug, classId = category.ClassId };
    }

    /// <summary>
    /// latestFilesIndexes always reports releaseType 1 (release), while CurseForge also marks files
    /// as beta (2) or alpha (3).
    /// </summary>
    private static object CurseForgeModJson(CurseForgeStubProject project, string baseUrl) => new
    {
        id = project.Id,
        name = project.Name,
        slug = project.Slug,
        links = new { websiteUrl = $"https://cf.example.org/minecraft/{project.Slug}" },
        summary = project.Summary,
        downloadCount = project.Downloads,
        classId = project.ClassId,
        categories = project.CategoryIds.Select(CategoryJson),
        authors = new[] { new { id = 1, name = project.Author, url = $"https://cf.example.org/members/{project.Author}" } },
        logo = ImageJson(project, project.Slug + "-icon", project.Name, baseUrl),
        screenshots = project.ScreenshotTitles.Select((title, index) => ImageJson(project, $"{project.Slug}-{index + 1}", title, baseUrl)),
        latestFilesIndexes = project.Files.OrderByDescending(file => file.Date, StringComparer.Ordinal).SelectMany(file =>
            file.GameVersions.Where(version => char.IsDigit(version[0]))
                .Select(version => new { gameVersion = version, fileId = file.Id, filename = file.FileName, releaseType = 1 }))
    };

    private static object ImageJson(CurseForgeStubProject project, string name, string title, string baseUrl) => new
    {
        id = Math.Abs(name.GetHashCode(StringComparison.Ordinal)),
        modId = project.Id,
        title,
        description = title + " in the game.",
        thumbnailUrl = $"{baseUrl}/files/images/{name}.png",
        url = $"{baseUrl}/files/images/{name}.png"
    };

    /// <summary>
    /// The index and pageSize query values are ignored here: every matching file comes back in one
    /// page reported as index 0 and size 50, while CurseForge pages this list.
    /// </summary>
    private static object? CurseForgeFiles(StubRequest request, CurseForgeStubProject project)
    {
        var files = project.Files
            .Where(CurseForgeFileFilter(request))
            .OrderByDescending(file => file.Date, StringComparer.Ordinal)
            .ToList();
        return new
        {
            data = files.Select(file => CurseForgeFileJson(project, file, request.BaseUrl)),
            pagination = new { index = 0, pageSize = 50, resultCount = files.Count, totalCount = files.Count }
        };
    }

    /// <summary>
    /// Only a SHA-1 hash (algo 1) and no dependencies are given, while CurseForge files also carry
    /// an MD5 hash and list their dependencies.
    /// </summary>
    private static object CurseForgeFileJson(CurseForgeStubProject project, CurseForgeStubFile file, string baseUrl)
    {
        var bytes = CommunityCatalog.CurseForgeFile(project, file);
        return new
        {
            id = file.Id,
            modId = project.Id,
            displayName = file.DisplayName,
            fileName = file.FileName,
            hashes = new[] { new { value = StubFiles.Sha1(bytes), algo = 1 } },
            fileDate = file.Date,
            downloadUrl = $"{baseUrl}/files/curseforge/{file.Id}/{file.FileName}",
            gameVersions = file.GameVersions,
            dependencies = Array.Empty<object>()
        };
    }

    private static StubResponse ModrinthFile(StubRequest request) =>
        CommunityCatalog.FindModrinthVersion(request["versionId"]) is var (project, version) && project.FileName(version) == request["fileName"]
            ? StubResponse.Bytes(CommunityCatalog.ModrinthFile(project, version, request.BaseUrl))
            : StubResponse.NotFound(request.Path);

    private static StubResponse CurseForgeFile(StubRequest request) =>
        int.TryParse(request["fileId"], out var fileId) &&
        CommunityCatalog.FindCurseForgeFile(fileId) is var (project, file) && file.FileName == request["fileName"]
            ? StubResponse.Bytes(CommunityCatalog.CurseForgeFile(project, file))
            : StubResponse.NotFound(request.Path);

    private static StubResponse Image(StubRequest request)
    {
        var name = request["name"];
        var known = CommunityCatalog.ModrinthProjects.Select(project => project.Slug)
            .Concat(CommunityCatalog.CurseForgeProjects.Select(project => project.Slug))
            .Any(slug => Regex.IsMatch(name, "^" + Regex.Escape(slug) + "-(icon|\\d+)\\.png$"));
        return known ? StubResponse.Bytes(CommunityCatalog.Png(name), "image/png") : StubResponse.NotFound(request.Path);
    }

    private static StubResponse Translate(StubRequest request)
    {
        string? text;
        string? source;
        string? target;
        try
        {
            using var body = JsonDocument.Parse(request.Body);
            text = body.RootElement.TryGetProperty("q", out var q) ? q.GetString() : null;
            source = body.RootElement.TryGetProperty("source", out var s) ? s.GetString() : "auto";
            target = body.RootElement.TryGetProperty("target", out var t) ? t.GetString() : null;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            return StubResponse.Json(new { error = "Invalid request: " + ex.Message }, 400);
        }

        if (text is null)
        {
            return StubResponse.Json(new { error = "Invalid request: missing q parameter" }, 400);
        }

        // Only English or "auto" into Vietnamese is offered, while LibreTranslate serves every
        // pair its installed language models cover.
        if (source is not ("auto" or "en") || target != "vi")
        {
            return StubResponse.Json(new { error = $"{source} to {target} is not available" }, 400);
        }

        // Translation here is word for word from the list above, keeping unknown words and a
        // capitalised first letter, and the response gives no detected language.
        var translated = Regex.Replace(text, "\\p{L}+", match =>
        {
            if (!Vietnamese.TryGetValue(match.Value, out var word))
            {
                return match.Value;
            }

            return char.IsUpper(match.Value[0]) ? char.ToUpper(word[0], CultureInfo.InvariantCulture) + word[1..] : word;
        });
        return StubResponse.Json(new { translatedText = translated });
    }

    private static StubResponse WithModrinthProject(
        StubRequest request,
        Func<ModrinthStubProject, StubResponse> answer) =>
        CommunityCatalog.ModrinthProjects.FirstOrDefault(project => project.Id == request["id"] || project.Slug == request["id"]) is { } found
            ? answer(found)
            : StubResponse.Json(new { error = "not_found", description = "the requested project does not exist" }, 404);

    private static StubResponse WithCurseForgeProject(
        StubRequest request,
        Func<CurseForgeStubProject, object?> answer) => WithKey(request, _ =>
    {
        var project = CommunityCatalog.CurseForgeProjects.FirstOrDefault(candidate => candidate.Id.ToString(CultureInfo.InvariantCulture) == request["id"]);
        return project is not null && answer(project) is { } body ? StubResponse.Json(body) : StubResponse.NotFound(request.Path);
    });

    private static StubResponse WithKey(StubRequest request, Func<StubRequest, StubResponse> answer) =>
        request.Headers["x-api-key"] == CurseForgeKey ? answer(request) : StubResponse.Text("Forbidden", 403);

    private static string[] Words(string? query) =>
        (query ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    private static bool MatchesWords(string[] words, string title, string slug, string description) =>
        words.All(word => title.Contains(word, StringComparison.OrdinalIgnoreCase) ||
                          slug.Contains(word, StringComparison.OrdinalIgnoreCase) ||
                          description.Contains(word, StringComparison.OrdinalIgnoreCase));

    private static int Relevance(string[] words, string title, string slug) =>
        words.Count(word => title.Contains(word, StringComparison.OrdinalIgnoreCase) || slug.Contains(word, StringComparison.OrdinalIgnoreCase));

    private static int IntQuery(StubRequest request, string name, int fallback) =>
        int.TryParse(request.Query[name], NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) && value >= 0 ? value : fallback;
}
