/*
 * Downloads the version manifest, parses it as JSON and returns the entries whose type is release,
 * plus snapshot entries when includeSnapshots is set, as MinecraftVersionOption items in manifest
 * order. HTTP, network and parse errors reach the caller unchanged, and a manifest without a
 * "versions" array raises InvalidDataException.
 */
using System.Text.Json;
using Microsoft.Extensions.Options;
using NovaLauncher.Application.Interfaces;
using NovaLauncher.Application.Models;
using NovaLauncher.Infrastructure.Configuration;

namespace NovaLauncher.Infrastructure.Catalog;

/// <summary>
/// Reads the Minecraft version manifest at <see cref="LauncherOptions.VersionManifestUrl" />.
/// Errors are not caught: the callers fall back to their own lists.
/// </summary>
public sealed class MinecraftVersionCatalogService(HttpClient httpClient, IOptions<LauncherOptions> options)
    : IMinecraftVersionCatalogService
{
    /// <summary>
    /// Compared case-insensitively with each entry's "type"; entries of any other type are left out
    /// of the result.
    /// </summary>
    private const string ReleaseType = "release";
    private const string SnapshotType = "snapshot";

    public async Task<IReadOnlyList<MinecraftVersionOption>> GetVersionsAsync(
        bool includeSnapshots,
        CancellationToken cancellationToken = default)
    {
        // JsonDocument reads straight from the response stream, and both the stream and the
        // document are disposed when the method returns.
        await using var stream = await httpClient
            .GetStreamAsync(options.Value.VersionManifestUrl, cancellationToken)
            .ConfigureAwait(false);
        using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);

        if (!document.RootElement.TryGetProperty("versions", out var versions) || versions.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidDataException("The version manifest has no \"versions\" list.");
        }

        // The manifest lists versions newest first, so its order is kept.
        var result = new List<MinecraftVersionOption>();
        foreach (var version in versions.EnumerateArray())
        {
            var id = GetString(version, "id");
            var type = GetString(version, "type");
            // Entries that are not objects, or that lack a non-blank string "id" or a string
            // "type", are skipped so one bad entry does not fail the whole list.
            if (string.IsNullOrWhiteSpace(id) || type is null)
            {
                continue;
            }

            if (type.Equals(ReleaseType, StringComparison.OrdinalIgnoreCase) ||
                (includeSnapshots && type.Equals(SnapshotType, StringComparison.OrdinalIgnoreCase)))
            {
                result.Add(new MinecraftVersionOption(id, type));
            }
        }

        return result;
    }

    /// <summary>
    /// Yields null for a non-object element, a missing property or a non-string value, so a numeric
    /// "id" counts as missing.
    /// </summary>
    private static string? GetString(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object &&
        element.TryGetProperty(name, out var value) &&
        value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
}
