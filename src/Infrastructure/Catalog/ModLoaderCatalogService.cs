/*
 * Lists the loader versions that match one Minecraft version, for four loaders. Fabric and Quilt
 * come from JSON meta endpoints read by GetMetaLoadersAsync, which keeps the service's order.
 * Forge and NeoForge come from maven-metadata.xml read by GetMavenVersionsAsync; those lists are
 * then filtered by a version prefix and sorted newest first with LoaderVersionComparer. Stability
 * comes from the service's "stable" flag for Fabric, from the version text for Quilt and NeoForge,
 * and is true for every Forge entry. A blank Minecraft version or an unlisted loader type returns
 * an empty list without any request.
 */
using System.Globalization;
using System.Text.Json;
using System.Xml.Linq;
using Microsoft.Extensions.Options;
using NovaLauncher.Application.Interfaces;
using NovaLauncher.Application.Models;
using NovaLauncher.Domain.Enums;
using NovaLauncher.Infrastructure.Configuration;

namespace NovaLauncher.Infrastructure.Catalog;

/// <summary>
/// Lists the loader versions for a Minecraft version from the Fabric and Quilt meta services and
/// the Forge and NeoForge maven metadata, each at its <see cref="LauncherOptions" /> address.
/// Results are newest first; errors are not caught.
/// </summary>
public sealed class ModLoaderCatalogService(HttpClient httpClient, IOptions<LauncherOptions> options)
    : IModLoaderCatalogService
{
    public async Task<IEnumerable<ModLoaderVersionOption>> GetCompatibleVersionsAsync(
        string minecraftVersion,
        LoaderType loaderType,
        CancellationToken cancellationToken = default)
    {
        // Null becomes empty so that a missing version returns early; the trimmed text is
        // URL-escaped before it goes into the meta path.
        var mc = minecraftVersion?.Trim() ?? string.Empty;
        if (mc.Length == 0)
        {
            return [];
        }

        var settings = options.Value;
        // Fabric's callback returns null, so its "stable" flag decides; Quilt's callback returns a
        // value for every version, so only the text counts there, e.g. "0.26.0-beta.1" contains
        // "beta" and is marked unstable.
        return loaderType switch
        {
            LoaderType.Fabric => await GetMetaLoadersAsync(
                    $"{TrimSlash(settings.FabricMetaUrl)}/versions/loader/{Uri.EscapeDataString(mc)}",
                    version => null,
                    cancellationToken)
                .ConfigureAwait(false),
            LoaderType.Quilt => await GetMetaLoadersAsync(
                    $"{TrimSlash(settings.QuiltMetaUrl)}/versions/loader/{Uri.EscapeDataString(mc)}",
                    version => !IsPreRelease(version),
                    cancellationToken)
                .ConfigureAwait(false),
            LoaderType.Forge => await GetForgeVersionsAsync(settings.ForgeMavenUrl, mc, cancellationToken).ConfigureAwait(false),
            LoaderType.NeoForge => await GetNeoForgeVersionsAsync(settings.NeoForgeMavenUrl, mc, cancellationToken).ConfigureAwait(false),
            _ => []
        };
    }

    /// <summary>
    /// Reads a Fabric/Quilt style list of <c>{"loader":{"version","stable"}}</c> items, kept in the
    /// service's order (newest first). <paramref name="stableFromVersion" /> decides stability when
    /// it returns a value; otherwise the item's "stable" flag is used.
    /// </summary>
    private async Task<IReadOnlyList<ModLoaderVersionOption>> GetMetaLoadersAsync(
        string url,
        Func<string, bool?> stableFromVersion,
        CancellationToken cancellationToken)
    {
        await using var stream = await httpClient.GetStreamAsync(url, cancellationToken).ConfigureAwait(false);
        using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
        // A root that is not an array, such as an error object, throws instead of producing an
        // empty list, so callers can tell an empty answer from an unexpected one.
        if (document.RootElement.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidDataException("The loader list at " + url + " is not a JSON array.");
        }

        var result = new List<ModLoaderVersionOption>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in document.RootElement.EnumerateArray())
        {
            // Malformed items are skipped one at a time, so an odd entry does not discard the rest
            // of the list.
            if (item.ValueKind != JsonValueKind.Object ||
                !item.TryGetProperty("loader", out var loader) ||
                loader.ValueKind != JsonValueKind.Object ||
                !loader.TryGetProperty("version", out var versionElement) ||
                versionElement.ValueKind != JsonValueKind.String)
            {
                continue;
            }

            var version = versionElement.GetString();
            // Repeated versions, compared case-insensitively, keep only their first occurrence,
            // which in this newest-first list is the earliest position.
            if (string.IsNullOrWhiteSpace(version) || !seen.Add(version))
            {
                continue;
            }

            // A missing or non-boolean "stable" property counts as false; only a literal JSON true
            // marks the item stable.
            var stable = stableFromVersion(version) ??
                (loader.TryGetProperty("stable", out var stableElement) && stableElement.ValueKind == JsonValueKind.True);
            result.Add(new ModLoaderVersionOption(version, stable));
        }

        return result;
    }

    private async Task<IReadOnlyList<ModLoaderVersionOption>> GetForgeVersionsAsync(
        string mavenUrl,
        string minecraftVersion,
        CancellationToken cancellationToken)
    {
        // Forge versions are "{mc}-{forge}", e.g. "1.20.1-47.3.0".
        var prefix = minecraftVersion + "-";
        var versions = await GetMavenVersionsAsync(
                $"{TrimSlash(mavenUrl)}/net/minecraftforge/forge/maven-metadata.xml",
                cancellationToken)
            .ConfigureAwait(false);

        // With prefix "1.20.1-", "1.20.1-47.3.0" becomes "47.3.0"; the length check drops a bare
        // "1.20.1-", and entries for other Minecraft versions fail the prefix test.
        return versions
            .Where(version => version.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && version.Length > prefix.Length)
            .Select(version => version[prefix.Length..])
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(version => version, LoaderVersionComparer.Instance)
            .Select(version => new ModLoaderVersionOption(version, true))
            .ToList();
    }

    private async Task<IReadOnlyList<ModLoaderVersionOption>> GetNeoForgeVersionsAsync(
        string mavenUrl,
        string minecraftVersion,
        CancellationToken cancellationToken)
    {
        // A null prefix means the version has no NeoForge numbering, so the maven file is not
        // downloaded.
        var prefix = GetNeoForgePrefix(minecraftVersion);
        if (prefix is null)
        {
            return [];
        }

        var versions = await GetMavenVersionsAsync(
                $"{TrimSlash(mavenUrl)}/net/neoforged/neoforge/maven-metadata.xml",
                cancellationToken)
            .ConfigureAwait(false);

        // NeoForge versions are kept whole. The trailing dot in a prefix such as "21.1." stops it
        // matching "21.10.x". A "-beta" anywhere in the text marks the entry unstable, so
        // "21.1.77" is stable while "21.1.0-beta" is not.
        return versions
            .Where(version => version.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(version => version, LoaderVersionComparer.Instance)
            .Select(version => new ModLoaderVersionOption(version, !version.Contains("-beta", StringComparison.OrdinalIgnoreCase)))
            .ToList();
    }

    private async Task<IReadOnlyList<string>> GetMavenVersionsAsync(string url, CancellationToken cancellationToken)
    {
        await using var stream = await httpClient.GetStreamAsync(url, cancellationToken).ConfigureAwait(false);
        // A file without versioning/versions throws; blank version elements are dropped, and the
        // order stays as in the file because the callers sort.
        var document = await XDocument.LoadAsync(stream, LoadOptions.None, cancellationToken).ConfigureAwait(false);
        var versions = document.Root?.Element("versioning")?.Element("versions")
            ?? throw new InvalidDataException("The maven metadata at " + url + " has no versions list.");

        return versions.Elements("version")
            .Select(element => element.Value.Trim())
            .Where(value => value.Length > 0)
            .ToList();
    }

    /// <summary>
    /// NeoForge numbers its builds after the Minecraft version without the leading "1.":
    /// Minecraft 1.21.1 → "21.1.x", 1.21 → "21.0.x". Other version shapes have no NeoForge build.
    /// </summary>
    private static string? GetNeoForgePrefix(string minecraftVersion)
    {
        // "1.21.1" splits into 1, 21, 1 and gives "21.1."; "1.21" gives "21.0."; "1.21.1-pre1"
        // fails because "1-pre1" is not an integer; "24w14a" has one part and gives null.
        // NumberStyles.None also rejects signs and spaces.
        var parts = minecraftVersion.Split('.');
        if (parts.Length is < 2 or > 3 ||
            parts[0] != "1" ||
            !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var major))
        {
            return null;
        }

        var minor = 0;
        if (parts.Length == 3 && !int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out minor))
        {
            return null;
        }

        return string.Create(CultureInfo.InvariantCulture, $"{major}.{minor}.");
    }

    /// <summary>
    /// Matched as a substring anywhere in the version, ignoring case.
    /// </summary>
    private static bool IsPreRelease(string version) =>
        version.Contains("beta", StringComparison.OrdinalIgnoreCase) ||
        version.Contains("pre", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Lets the configured base addresses end with or without a slash before a path is appended.
    /// </summary>
    private static string TrimSlash(string url) => url.TrimEnd('/');

    /// <summary>
    /// Orders versions by their leading dotted numbers ("47.3.12" after "47.3.2"); on equal numbers
    /// a plain version comes after one with a suffix ("21.4.0" after "21.4.0-beta").
    /// </summary>
    private sealed class LoaderVersionComparer : IComparer<string>
    {
        public static readonly LoaderVersionComparer Instance = new();

        public int Compare(string? x, string? y)
        {
            // Identical references, including two nulls, are equal; otherwise a null sorts before
            // any string.
            if (ReferenceEquals(x, y))
            {
                return 0;
            }

            if (x is null)
            {
                return -1;
            }

            if (y is null)
            {
                return 1;
            }

            var (xNumbers, xSuffix) = Split(x);
            var (yNumbers, ySuffix) = Split(y);
            // Missing trailing numbers count as 0, so "47.3" equals "47.3.0" here; for "47.3.12"
            // against "47.3.2" the third part decides, 12 > 2.
            for (var i = 0; i < Math.Max(xNumbers.Count, yNumbers.Count); i++)
            {
                var xPart = i < xNumbers.Count ? xNumbers[i] : 0;
                var yPart = i < yNumbers.Count ? yNumbers[i] : 0;
                if (xPart != yPart)
                {
                    return xPart.CompareTo(yPart);
                }
            }

            // For "21.4.0" against "21.4.0-beta", x has no suffix and the result is 1, so under
            // OrderByDescending the plain release comes first; two suffixes compare ordinally,
            // ignoring case.
            if (xSuffix.Length == 0 || ySuffix.Length == 0)
            {
                return xSuffix.Length == ySuffix.Length ? 0 : xSuffix.Length == 0 ? 1 : -1;
            }

            return string.Compare(xSuffix, ySuffix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads runs of ASCII digits joined by single dots, and a dot counts only when a digit
        /// follows it. The suffix is everything from the character that stopped the scan:
        /// "21.4.0-beta" gives 21, 4, 0 and "-beta". A version that starts with a non-digit gives
        /// no numbers and is all suffix.
        /// </summary>
        private static (List<long> Numbers, string Suffix) Split(string version)
        {
            var numbers = new List<long>();
            var index = 0;
            while (index < version.Length)
            {
                var start = index;
                while (index < version.Length && char.IsAsciiDigit(version[index]))
                {
                    index++;
                }

                if (index == start)
                {
                    break;
                }

                // A digit run too long for a long is stored as long.MaxValue, so it still sorts
                // above every shorter number.
                numbers.Add(long.TryParse(version.AsSpan(start, index - start), NumberStyles.None, CultureInfo.InvariantCulture, out var number)
                    ? number
                    : long.MaxValue);

                if (index < version.Length && version[index] == '.' &&
                    index + 1 < version.Length && char.IsAsciiDigit(version[index + 1]))
                {
                    index++;
                    continue;
                }

                break;
            }

            return (numbers, version[index..]);
        }
    }
}
