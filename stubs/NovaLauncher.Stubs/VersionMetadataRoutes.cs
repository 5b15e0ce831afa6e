// Stand-in for the public Minecraft version manifest and the mod-loader metadata services
// (Fabric meta, Quilt meta, the Forge and NeoForge maven metadata). Answers in their shapes from
// the small data set held below.
using System.Xml.Linq;

namespace NovaLauncher.Stubs;

public static class VersionMetadataRoutes
{
    public const string VersionManifestPath = "/mc/version_manifest_v2.json";
    public const string FabricMetaPath = "/fabric/v2";
    public const string QuiltMetaPath = "/quilt/v3";
    public const string ForgeMavenPath = "/forge";
    public const string NeoForgeMavenPath = "/neoforge";

    /// <summary>
    /// Manifest entries, newest first as in the real manifest.
    /// </summary>
    public static readonly IReadOnlyList<(string Id, string Type, string ReleaseTime)> MinecraftVersions =
    [
        ("25w03a", "snapshot", "2025-01-15T12:00:00+00:00"),
        ("1.21.4", "release", "2024-12-03T10:12:57+00:00"),
        ("1.21.4-pre1", "snapshot", "2024-11-13T12:00:00+00:00"),
        ("24w46a", "snapshot", "2024-11-13T11:00:00+00:00"),
        ("1.21.1", "release", "2024-08-08T12:24:45+00:00"),
        ("1.21", "release", "2024-06-13T08:24:03+00:00"),
        ("1.20.4", "release", "2023-12-07T12:56:20+00:00"),
        ("1.20.1", "release", "2023-06-12T13:25:51+00:00"),
        ("1.19.4", "release", "2023-03-14T12:56:18+00:00"),
        ("1.18.2", "release", "2022-02-28T10:42:45+00:00"),
        ("1.16.5", "release", "2021-01-14T16:05:32+00:00"),
        ("1.12.2", "release", "2017-09-18T08:39:46+00:00"),
        ("b1.7.3", "old_beta", "2011-07-08T00:00:00+00:00")
    ];

    /// <summary>
    /// Fabric loader builds, newest first; <c>Stable</c> as the Fabric meta reports it.
    /// </summary>
    public static readonly IReadOnlyList<(string Version, bool Stable)> FabricLoaders =
    [
        ("0.16.11-beta.1", false),
        ("0.16.10", true),
        ("0.16.9", true),
        ("0.16.5", true),
        ("0.15.11", true)
    ];

    /// <summary>
    /// Quilt loader builds, newest first (Quilt meta has no stable flag).
    /// </summary>
    public static readonly IReadOnlyList<string> QuiltLoaders =
    [
        "0.28.0-beta.3",
        "0.27.1",
        "0.27.0",
        "0.26.4"
    ];

    /// <summary>
    /// Forge artifact versions "{mc}-{forge}", oldest first as in the maven metadata.
    /// </summary>
    public static readonly IReadOnlyList<string> ForgeVersions =
    [
        "1.12.2-14.23.5.2859",
        "1.12.2-14.23.5.2860",
        "1.16.5-36.2.39",
        "1.16.5-36.2.42",
        "1.18.2-40.2.0",
        "1.18.2-40.2.21",
        "1.19.4-45.3.0",
        "1.20.1-47.2.0",
        "1.20.1-47.3.0",
        "1.20.1-47.3.12",
        "1.20.4-49.1.0",
        "1.21-51.0.33",
        "1.21.1-52.0.40",
        "1.21.1-52.1.0",
        "1.21.4-54.0.26",
        "1.21.4-54.1.0"
    ];

    /// <summary>
    /// NeoForge versions "{minor}.{patch}.{build}" for Minecraft 1.{minor}.{patch}, oldest first.
    /// </summary>
    public static readonly IReadOnlyList<string> NeoForgeVersions =
    [
        "20.2.86",
        "20.4.237",
        "20.4.239",
        "21.0.167",
        "21.1.1",
        "21.1.65",
        "21.1.77",
        "21.4.0-beta",
        "21.4.3-beta",
        "21.4.75"
    ];

    /// <summary>
    /// Minecraft versions that Fabric and Quilt have loaders for (the others get an empty list).
    /// </summary>
    private static bool HasIntermediaryMappings(string minecraftVersion) =>
        MinecraftVersions.Any(version => version.Id == minecraftVersion && version.Type is "release" or "snapshot") &&
        minecraftVersion != "1.12.2";

    public static void Register(RouteTable routes)
    {
        routes
            .MapGet(VersionManifestPath, VersionManifest)
            .MapGet(FabricMetaPath + "/versions/loader/{mc}", FabricLoaderList)
            .MapGet(QuiltMetaPath + "/versions/loader/{mc}", QuiltLoaderList)
            .MapGet(ForgeMavenPath + "/net/minecraftforge/forge/maven-metadata.xml",
                _ => MavenMetadata("net.minecraftforge", "forge", ForgeVersions))
            .MapGet(NeoForgeMavenPath + "/net/neoforged/neoforge/maven-metadata.xml",
                _ => MavenMetadata("net.neoforged", "neoforge", NeoForgeVersions));
    }

    private static StubResponse VersionManifest(StubRequest request)
    {
        return StubResponse.Json(new
        {
            versions = MinecraftVersions.Select(version => new
            {
                id = version.Id,
                type = version.Type,
                url = $"{request.BaseUrl}/mc/versions/{version.Id}.json",
                sha1 = StubFiles.Sha1(StubResponse.Json(GameRoutes.VersionJson(request.BaseUrl, version.Id)).Body)
            })
        });
    }

    private static StubResponse FabricLoaderList(StubRequest request)
    {
        var mc = request["mc"];
        if (!HasIntermediaryMappings(mc))
        {
            return StubResponse.Json(Array.Empty<object>());
        }

        return StubResponse.Json(FabricLoaders.Select(loader => new
        {
            loader = new { version = loader.Version, stable = loader.Stable }
        }));
    }

    private static StubResponse QuiltLoaderList(StubRequest request)
    {
        var mc = request["mc"];
        if (!HasIntermediaryMappings(mc))
        {
            return StubResponse.Json(Array.Empty<object>());
        }

        return StubResponse.Json(QuiltLoaders.Select(version => new { loader = new { version } }));
    }

    private static StubResponse MavenMetadata(string groupId, string artifactId, IReadOnlyList<string> versions)
    {
        var document = new XDocument(
            new XDeclaration("1.0", "UTF-8", null),
            new XElement("metadata",
                new XElement("groupId", groupId),
                new XElement("artifactId", artifactId),
                new XElement("versioning",
                    new XElement("latest", versions[^1]),
                    new XElement("release", versions[^1]),
                    new XElement("versions", versions.Select(version => new XElement("version", version))),
                    new XElement("lastUpdated", "20250115120000"))));
        return StubResponse.Xml(document.Declaration + Environment.NewLine + document);
    }
}
