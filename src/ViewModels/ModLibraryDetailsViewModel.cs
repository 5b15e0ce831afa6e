/*
 * Builds the immutable detail-panel state that the mod library view shows for one selected item,
 * whether it is a search result, a fetched Modrinth or CurseForge project, an installed mod or
 * pack, or an imported modpack. Each static factory maps its source into the same eleven fields,
 * filling unused ones with empty strings so that the Has* flags hide the matching sections. Raw
 * HTML or Markdown descriptions go through CleanBodyText and CleanInlineText, which strip markup
 * and truncate with an ellipsis. Gallery lists are built lazily by combining the project's own
 * images with image URLs found in its body, removing duplicate URLs regardless of case.
 */
namespace NovaLauncher.App.ViewModels;

/// <summary>
/// Text fields are expected to be non-null; an absent value is passed as string.Empty, except
/// IconUrl, which may be null.
/// </summary>
public sealed record ModLibraryDetailsViewModel(
    string Title,
    string TypeLabel,
    string StatusLabel,
    string Description,
    string Body,
    string Metadata,
    string VersionSummary,
    string FilePath,
    string? IconUrl,
    string LinkSummary,
    IReadOnlyList<ModLibraryImageViewModel> GalleryImages)
{
    /// <summary>
    /// A whitespace-only value counts as absent, so the view hides the section instead of showing
    /// blank space.
    /// </summary>
    public bool HasBody => !string.IsNullOrWhiteSpace(Body);
    public bool HasVersionSummary => !string.IsNullOrWhiteSpace(VersionSummary);
    public bool HasFilePath => !string.IsNullOrWhiteSpace(FilePath);
    public bool HasIcon => !string.IsNullOrWhiteSpace(IconUrl);
    public bool HasLinks => !string.IsNullOrWhiteSpace(LinkSummary);
    public bool HasGalleryImages => GalleryImages.Count > 0;
    /// <summary>
    /// The count uses the N0 format, so 1234 images gives "Images (1,234)" in a culture that uses
    /// commas as group separators.
    /// </summary>
    public string GalleryTitle => HasGalleryImages
        ? $"Images ({GalleryImages.Count:N0})"
        : "Images";

    public string GalleryCountText => HasGalleryImages
        ? $"({GalleryImages.Count:N0})"
        : string.Empty;

    /// <summary>
    /// Placeholder shown before anything is selected. The empty gallery and blank fields make every
    /// Has* flag false.
    /// </summary>
    public static ModLibraryDetailsViewModel Empty(string title)
    {
        return new ModLibraryDetailsViewModel(
            title,
            "Details",
            "Select an item",
            "Select a community result or an installed item to view its details here.",
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            null,
            string.Empty,
            Array.Empty<ModLibraryImageViewModel>());
    }

    /// <summary>
    /// Lightweight view built from a search row. The description is capped at 320 characters, and
    /// only the website link is available, so the version summary and file path stay blank.
    /// </summary>
    public static ModLibraryDetailsViewModel FromSummary(ModSearchResultViewModel result, string typeLabel, string? body = null)
    {
        return new ModLibraryDetailsViewModel(
            result.Title,
            typeLabel,
            result.IsInstalled ? "Installed" : "Available",
            CleanInlineText(result.Description, 320),
            CleanBodyText(body),
            $"{result.SourceLabel} - {result.Downloads:N0} downloads - {result.CategorySummary}",
            string.Empty,
            string.Empty,
            result.IconUrl,
            FormatLinks(result.WebsiteUrl, null, null),
            Array.Empty<ModLibraryImageViewModel>());
    }

    /// <summary>
    /// Richest mapping, used once full project details are loaded. The optional version list feeds
    /// FormatVersionSummary, and filePath is set only when the item is installed.
    /// </summary>
    public static ModLibraryDetailsViewModel FromProject(NovaLauncher.Application.Models.ModrinthProjectDetails project, bool isInstalled, string typeLabel, string filePath = "", IReadOnlyList<NovaLauncher.Application.Models.ModrinthProjectVersion>? versions = null)
    {
        // At most eight categories are listed, so a project tagged with ten shows only the first
        // eight in source order.
        var categories = project.Categories.Count == 0 ? "uncategorized" : string.Join(", ", project.Categories.Take(8));
        var metadata = $"{project.Downloads:N0} downloads - {categories} - Client: {project.ClientSide} - Server: {project.ServerSide}";
        // The body is stripped of its inline images here, but those same URLs are recovered into
        // the gallery by CreateGalleryImages.
        var body = CleanBodyText(project.Body, 6000);
        // Materialized now so that the lazy iterator is not re-run each time the view reads
        // GalleryImages.
        var galleryImages = CreateGalleryImages(project).ToList();
        return new ModLibraryDetailsViewModel(
            project.Title,
            typeLabel,
            isInstalled ? "Installed" : "Available",
            CleanInlineText(project.Description, 520),
            body,
            metadata,
            FormatVersionSummary(versions),
            filePath,
            project.IconUrl,
            FormatLinks(project.SourceUrl, project.IssuesUrl, project.WikiUrl),
            galleryImages);
    }

    public static ModLibraryDetailsViewModel FromCurseForgeProject(NovaLauncher.Application.Models.CurseForgeProjectSummary project, bool isInstalled, string typeLabel, string filePath = "")
    {
        var categories = project.Categories.Count == 0 ? "uncategorized" : string.Join(", ", project.Categories.Take(8));
        // Up to twelve game versions, taken in source order; with none, the field stays empty and
        // HasVersionSummary is false.
        var versions = project.Versions.Count == 0 ? string.Empty : "Minecraft: " + string.Join(", ", project.Versions.Take(12));
        // A blank body falls back to the short description. That fallback text is used both for
        // the cleaned body and for extracting gallery images.
        var body = string.IsNullOrWhiteSpace(project.Body) ? project.Description : project.Body;
        return new ModLibraryDetailsViewModel(
            project.Title,
            typeLabel,
            isInstalled ? "Installed" : "Available",
            CleanInlineText(project.Description, 520),
            CleanBodyText(body, 6000),
            $"{project.Downloads:N0} downloads - {categories} - Author: {project.Author}",
            versions,
            filePath,
            project.IconUrl,
            FormatLinks(project.WebsiteUrl, null, null),
            CreateGalleryImages(project, body).ToList());
    }

    /// <summary>
    /// The description line joins the source and file name, for example "Modrinth - sodium.jar". A
    /// missing version number shows "Version: unknown".
    /// </summary>
    public static ModLibraryDetailsViewModel FromInstalledMod(InstalledModViewModel mod, string? body = null)
    {
        return new ModLibraryDetailsViewModel(
            mod.DisplayName,
            "Installed mod",
            mod.Status,
            mod.Source + " - " + mod.FileName,
            CleanBodyText(body),
            string.IsNullOrWhiteSpace(mod.VersionNumber) ? "Version: unknown" : "Version: " + mod.VersionNumber,
            string.Empty,
            mod.FilePath,
            null,
            FormatLinks(mod.WebsiteUrl, null, null),
            Array.Empty<ModLibraryImageViewModel>());
    }

    public static ModLibraryDetailsViewModel FromInstalledResourcePack(InstalledResourcePackViewModel pack)
    {
        return new ModLibraryDetailsViewModel(
            pack.DisplayName,
            "Installed resource pack",
            "Installed",
            pack.FileName,
            string.Empty,
            string.IsNullOrWhiteSpace(pack.VersionNumber) ? "Version: unknown" : "Version: " + pack.VersionNumber,
            string.Empty,
            pack.FilePath,
            null,
            string.Empty,
            Array.Empty<ModLibraryImageViewModel>());
    }

    public static ModLibraryDetailsViewModel FromInstalledShaderPack(InstalledShaderPackViewModel pack)
    {
        return new ModLibraryDetailsViewModel(
            pack.DisplayName,
            "Installed shader pack",
            "Installed",
            pack.FileName,
            string.Empty,
            string.IsNullOrWhiteSpace(pack.VersionNumber) ? "Version: unknown" : "Version: " + pack.VersionNumber,
            string.Empty,
            pack.FilePath,
            null,
            string.Empty,
            Array.Empty<ModLibraryImageViewModel>());
    }

    /// <summary>
    /// The creation time uses the culture's general short date/time format ("g"). A null source
    /// path becomes empty, which hides the file section.
    /// </summary>
    public static ModLibraryDetailsViewModel FromModpack(ModpackSummaryViewModel modpack)
    {
        return new ModLibraryDetailsViewModel(
            modpack.DisplayName,
            "Imported modpack",
            "Installed",
            CleanInlineText(modpack.Summary, 520),
            string.Empty,
            $"Imported: {modpack.CreatedAt:g}",
            string.Empty,
            modpack.SourceFilePath ?? string.Empty,
            null,
            string.Empty,
            Array.Empty<ModLibraryImageViewModel>());
    }

    /// <summary>
    /// Featured images come first. Images in the body are appended afterwards, unless their URL
    /// already appeared in the gallery.
    /// </summary>
    private static IEnumerable<ModLibraryImageViewModel> CreateGalleryImages(NovaLauncher.Application.Models.ModrinthProjectDetails project)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Descending order on a bool puts true first, so featured images lead, then the rest
        // follow alphabetically by title, ignoring case.
        foreach (var image in project.Gallery.OrderByDescending(image => image.Featured).ThenBy(image => image.Title, StringComparer.OrdinalIgnoreCase))
        {
            // HashSet.Add returns false for a repeated URL. With the case-insensitive comparer,
            // "A.png" and "a.png" count as the same image.
            if (!seen.Add(image.Url))
            {
                continue;
            }

            yield return new ModLibraryImageViewModel(image.Url, image.Title ?? string.Empty, image.Description ?? string.Empty);
        }

        foreach (var imageUrl in ExtractBodyImageUrls(project.Body))
        {
            if (!seen.Add(imageUrl))
            {
                continue;
            }

            yield return new ModLibraryImageViewModel(imageUrl, "Description image", string.Empty);
        }
    }

    /// <summary>
    /// CurseForge version of the gallery builder. A null image list is treated as empty, and there
    /// is no featured flag, so images are ordered only by title.
    /// </summary>
    private static IEnumerable<ModLibraryImageViewModel> CreateGalleryImages(NovaLauncher.Application.Models.CurseForgeProjectSummary project, string body)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var image in (project.GalleryImages ?? Array.Empty<NovaLauncher.Application.Models.CurseForgeProjectImage>())
            .OrderBy(image => image.Title, StringComparer.OrdinalIgnoreCase))
        {
            // When the full-size URL is blank the thumbnail is used instead. If both are blank the
            // image is skipped on the next check.
            var url = string.IsNullOrWhiteSpace(image.Url) ? image.ThumbnailUrl : image.Url;
            if (string.IsNullOrWhiteSpace(url) || !seen.Add(url))
            {
                continue;
            }

            yield return new ModLibraryImageViewModel(url, image.Title ?? string.Empty, image.Description ?? string.Empty);
        }

        foreach (var imageUrl in ExtractBodyImageUrls(body))
        {
            if (!seen.Add(imageUrl))
            {
                continue;
            }

            yield return new ModLibraryImageViewModel(imageUrl, "Description image", string.Empty);
        }
    }

    /// <summary>
    /// Each present link gets its own line. With no links the result is an empty string, so
    /// HasLinks turns false.
    /// </summary>
    private static string FormatLinks(string? sourceUrl, string? issuesUrl, string? wikiUrl)
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(sourceUrl))
        {
            parts.Add("Source: " + sourceUrl);
        }

        if (!string.IsNullOrWhiteSpace(issuesUrl))
        {
            parts.Add("Issues: " + issuesUrl);
        }

        if (!string.IsNullOrWhiteSpace(wikiUrl))
        {
            parts.Add("Wiki: " + wikiUrl);
        }

        return string.Join(Environment.NewLine, parts);
    }

    /// <summary>
    /// Builds one line such as "Latest: Name (1.2.0) - Minecraft: 1.20.1, 1.20.4 - Loaders: fabric,
    /// quilt" from every version in the list.
    /// </summary>
    private static string FormatVersionSummary(IReadOnlyList<NovaLauncher.Application.Models.ModrinthProjectVersion>? versions)
    {
        if (versions is null || versions.Count == 0)
        {
            return string.Empty;
        }

        // "Latest" is the first entry typed "release", compared without regard to case, so the
        // result depends on the order the caller supplies. If there is no release, the first entry
        // is used whatever its type.
        var latest = versions.FirstOrDefault(version => version.VersionType.Equals("release", StringComparison.OrdinalIgnoreCase))
            ?? versions[0];
        // Game versions and loaders are merged across all versions, deduplicated without regard to
        // case, and capped at twelve and ten respectively, in order of first appearance.
        var gameVersions = versions.SelectMany(version => version.GameVersions).Distinct(StringComparer.OrdinalIgnoreCase).Take(12);
        var loaders = versions.SelectMany(version => version.Loaders).Distinct(StringComparer.OrdinalIgnoreCase).Take(10);
        return $"Latest: {latest.Name} ({latest.VersionNumber}) - Minecraft: {string.Join(", ", gameVersions)} - Loaders: {string.Join(", ", loaders)}";
    }

    /// <summary>
    /// Yields every HTML image URL, then every Markdown image URL. The output order follows syntax
    /// rather than position in the body, and duplicates are left for the callers' seen sets to
    /// drop.
    /// </summary>
    private static IEnumerable<string> ExtractBodyImageUrls(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            yield break;
        }

        foreach (System.Text.RegularExpressions.Match match in HtmlImageRegex.Matches(value))
        {
            var url = CleanImageUrl(match.Groups["url"].Value);
            if (!string.IsNullOrWhiteSpace(url))
            {
                yield return url;
            }
        }

        foreach (System.Text.RegularExpressions.Match match in MarkdownImageRegex.Matches(value))
        {
            var url = CleanImageUrl(match.Groups["url"].Value);
            if (!string.IsNullOrWhiteSpace(url))
            {
                yield return url;
            }
        }
    }

    private static string CleanBodyText(string? value)
    {
        return CleanBodyText(value, 2500);
    }

    /// <summary>
    /// The default overload allows 2,500 characters. Project details pass 6,000, and
    /// CleanInlineText passes twice its own limit.
    /// </summary>
    private static string CleanBodyText(string? value, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // Images are removed before links are rewritten; otherwise "![alt](u)" would match the
        // link pattern and leave "!alt (u)" in the text.
        var text = HtmlImageRegex.Replace(value, string.Empty);
        text = MarkdownImageRegex.Replace(text, string.Empty);
        text = System.Text.RegularExpressions.Regex.Replace(text, @"<br\s*/?>", "\n", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // Block-closing tags and <br> become newlines before all other tags are dropped, so
        // paragraph breaks survive the stripping.
        text = System.Text.RegularExpressions.Regex.Replace(text, @"</(p|div|h[1-6]|li|blockquote)>", "\n", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        text = System.Text.RegularExpressions.Regex.Replace(text, @"<[^>]+>", string.Empty);
        text = MarkdownLinkRegex.Replace(text, "${label} (${url})");
        // Removes heading hashes indented by up to three spaces or tabs, for example "## Setup"
        // becomes "Setup".
        text = System.Text.RegularExpressions.Regex.Replace(text, @"^[ \t]{0,3}#{1,6}\s*", string.Empty, System.Text.RegularExpressions.RegexOptions.Multiline);
        text = System.Text.RegularExpressions.Regex.Replace(text, @"^[ \t]{0,3}[-*+]\s+", "- ", System.Text.RegularExpressions.RegexOptions.Multiline);
        // Entities are decoded only after tags are removed, so an encoded "&lt;b&gt;" ends up as
        // literal text instead of being stripped as a tag.
        text = System.Net.WebUtility.HtmlDecode(text)
            .Replace("\r\n", "\n")
            .Replace("**", string.Empty)
            .Replace("__", string.Empty)
            .Replace("<strong>", string.Empty)
            .Replace("</strong>", string.Empty)
            .Trim();
        // Collapses three or more newlines into a single blank line; the next step shrinks runs of
        // spaces or tabs to one space.
        text = System.Text.RegularExpressions.Regex.Replace(text, @"\n{3,}", "\n\n");
        text = System.Text.RegularExpressions.Regex.Replace(text, @"[ \t]{2,}", " ");

        return TrimText(text, maxLength);
    }

    private static string CleanInlineText(string? value, int maxLength)
    {
        // Cleans with a doubled budget so that truncation happens once, after newlines are
        // flattened. With maxLength 320, the text is first cut near 640 characters and then to
        // 320.
        return TrimText(CleanBodyText(value, maxLength * 2).Replace('\n', ' '), maxLength);
    }

    /// <summary>
    /// Decodes entities such as &amp;amp; in the URL and removes surrounding quotes or angle
    /// brackets left by the regex capture.
    /// </summary>
    private static string CleanImageUrl(string value)
    {
        return System.Net.WebUtility.HtmlDecode(value)
            .Trim()
            .Trim('"', '\'', '<', '>');
    }

    private static string TrimText(string value, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var text = value.Replace("\r\n", "\n").Trim();
        // Text longer than the limit keeps maxLength - 1 characters and gets "..." added. With a
        // limit of 5, "abcdefgh" becomes "abcd...", so the result can exceed the limit by two.
        return text.Length <= maxLength
            ? text
            : text[..Math.Max(0, maxLength - 1)].TrimEnd() + "...";
    }

    /// <summary>
    /// Captures the quoted src value of an img tag, without the quotes, in either single or double
    /// quotes.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex HtmlImageRegex =
        new("<img[^>]*?src\\s*=\\s*[\"'](?<url>[^\"']+)[\"'][^>]*>", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
    /// <summary>
    /// Matches "![alt](url)" with an optional quoted title. The URL stops at whitespace or a
    /// closing parenthesis.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex MarkdownImageRegex =
        new(@"!\[[^\]]*\]\((?<url>[^\s\)]+)(?:\s+""[^""]*"")?\)", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
    /// <summary>
    /// Matches "[label](url)" with a non-empty label. It runs only after image syntax has already
    /// been removed.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex MarkdownLinkRegex =
        new(@"\[(?<label>[^\]]+)\]\((?<url>[^\)]+)\)", System.Text.RegularExpressions.RegexOptions.Compiled);
}
