// Stand-in data for the Modrinth and CurseForge catalogs served by CommunityRoutes. Every file is
// built by code on request (zips with fixed entry times, so bytes and hashes never change).
//
// Modrinth (/modrinth/v2; project id / slug; version id = "{slug}-{version}"):
//   FaStR3nd fastrender      mod, fabric+quilt, optimization: 1.0.0 (1.20.1), 1.1.0 (1.20.1, requires
//                             corelib), 1.2.0 (1.21.1); files fastrender-{version}.jar
//   C0reL1bX corelib         mod, fabric+quilt+forge, library: 2.0.0 (1.20.1), 2.1.0 (1.21.1); corelib-{version}.jar
//   0rePlus1 oreplus         mod, forge+neoforge, worldgen+adventure: 3.0.0 (1.20.1), 3.1.0 (1.21.1); oreplus-{version}.jar
//   Cr1spyTx crispy-textures resource pack (loader "minecraft"), 16x+simplistic: 1.0, 2.0 (both 1.20.1 and 1.21.1);
//                             crispy-textures-{version}.zip
//   S0ftShdw soft-shadows    shader pack, iris+optifine, shadows+medium: 1.0, 1.1 (both 1.20.1 and 1.21.1);
//                             soft-shadows-{version}.zip
//   SkyW4rdP skyward-pack    modpack, fabric 1.20.1, adventure+multiplayer: 1.0.0 (fastrender 1.0.0 + corelib 2.0.0),
//                             1.1.0 (fastrender 1.1.0 + corelib 2.0.0); skyward-pack-{version}.mrpack with
//                             overrides/config/skyward.txt, dependencies minecraft 1.20.1, fabric-loader 0.16.10
//   Files: /files/modrinth/{versionId}/{fileName}; images: /files/images/{slug}-icon.png, /files/images/{slug}-{n}.png
//
// CurseForge (/curseforge/v1, header x-api-key: stub-key):
//   1001 better-caves  "Better Caves" mod (class 6), forge+fabric, 1.20.1: files 5001 better-caves-1.0.0.jar,
//                       5002 better-caves-1.1.0.jar
//   2001 faithful-lite "Faithful Lite" resource pack (class 12), 1.20.1: file 6001 faithful-lite-1.20.1.zip
//   3001 cave-pack     "Cave Pack" modpack (class 4471), forge 47.3.0 on 1.20.1: files 7001 cave-pack-1.0.0.zip
//                       (Better Caves file 5001), 7002 cave-pack-1.1.0.zip (file 5002); manifest.json + overrides/config/cave.txt
//   Files: /files/curseforge/{fileId}/{fileName}
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace NovaLauncher.Stubs;

/// <summary>
/// <paramref name="Requires" />: required project ids; <paramref name="Bundles" />: version ids a modpack lists;
/// <paramref name="LoaderVersion" />: the build of its first loader that a modpack asks for.
/// </summary>
public sealed record ModrinthStubVersion(
    string VersionNumber,
    string[] GameVersions,
    string[] Loaders,
    string Published,
    string[]? Requires = null,
    string[]? Bundles = null,
    string? LoaderVersion = null);

public sealed record ModrinthStubProject(
    string Id,
    string Slug,
    string Title,
    string ProjectType,
    string Description,
    string Author,
    string[] Categories,
    long Downloads,
    string Created,
    string Updated,
    string[] GalleryTitles,
    ModrinthStubVersion[] Versions)
{
    public string[] Loaders => Versions.SelectMany(version => version.Loaders).Distinct().ToArray();

    public string[] GameVersions => Versions.SelectMany(version => version.GameVersions).Distinct().ToArray();

    public string Body(string baseUrl) =>
        $"# {Title}\n\n{Description}\n\n![{GalleryTitles[0]}]({baseUrl}/files/images/{Slug}-1.png)\n\n" +
        $"Works with Minecraft {string.Join(", ", GameVersions)}.";

    public static string VersionId(
        ModrinthStubProject project,
        ModrinthStubVersion version) => project.Slug + "-" + version.VersionNumber;

    public string FileName(ModrinthStubVersion version) => $"{Slug}-{version.VersionNumber}" + ProjectType switch
    {
        "mod" => ".jar",
        "modpack" => ".mrpack",
        _ => ".zip"
    };
}

/// <summary>
/// <paramref name="PackFiles" />: the (project, file) pairs a modpack's manifest lists;
/// <paramref name="LoaderVersion" />: the build of the loader in its game versions that a modpack asks for.
/// </summary>
public sealed record CurseForgeStubFile(
    int Id,
    string DisplayName,
    string FileName,
    string[] GameVersions,
    string Date,
    (int ProjectId, int FileId)[]? PackFiles = null,
    string? LoaderVersion = null);

public sealed record CurseForgeStubProject(
    int Id,
    string Slug,
    string Name,
    int ClassId,
    string Summary,
    string Author,
    int[] CategoryIds,
    long Downloads,
    string Created,
    string Updated,
    string[] ScreenshotTitles,
    CurseForgeStubFile[] Files)
{
    public string DescriptionHtml(string baseUrl) => $"<h1>{Name}</h1><p>{Summary}</p><img src=\"{baseUrl}/files/images/{Slug}-2.png\" />";
}

public static class CommunityCatalog
{
    private static readonly ConcurrentDictionary<string, byte[]> Built = new();
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public static readonly IReadOnlyList<ModrinthStubProject> ModrinthProjects =
    [
        new("FaStR3nd", "fastrender", "Fast Render", "mod", "Faster rendering for a smooth game with more frames.", "pixelsmith",
            ["optimization"], 2_500_000, "2024-03-01T10:00:00Z", "2024-09-01T10:00:00Z", ["Faster world", "Light and shadows"],
            [
                new("1.0.0", ["1.20.1"], ["fabric", "quilt"], "2024-03-01T10:00:00Z"),
                new("1.1.0", ["1.20.1"], ["fabric", "quilt"], "2024-06-01T10:00:00Z", Requires: ["C0reL1bX"]),
                new("1.2.0", ["1.21.1"], ["fabric", "quilt"], "2024-09-01T10:00:00Z")
            ]),
        new("C0reL1bX", "corelib", "Core Lib", "mod", "A shared library with common code for mods.", "pixelsmith",
            ["library"], 4_100_000, "2024-02-01T10:00:00Z", "2024-08-15T10:00:00Z", ["Library code"],
            [
                new("2.0.0", ["1.20.1"], ["fabric", "quilt", "forge"], "2024-02-01T10:00:00Z", []),
                new("2.1.0", ["1.21.1"], ["fabric", "quilt", "forge"], "2024-08-15T10:00:00Z", [])
            ]),
        new("0rePlus1", "oreplus", "Ore Plus", "mod", "New ores and deeper caves for adventure in the world.", "minerva",
            ["worldgen", "adventure"], 900_000, "2023-11-20T10:00:00Z", "2024-10-05T10:00:00Z", ["New ores", "Deeper caves"],
            [
                new("3.0.0", ["1.20.1"], ["forge", "neoforge"], "2023-11-20T10:00:00Z", []),
                new("3.1.0", ["1.21.1"], ["forge", "neoforge"], "2024-10-05T10:00:00Z", [])
            ]),
        new("Cr1spyTx", "crispy-textures", "Crispy Textures", "resourcepack", "Crisp and clean textures for the game.", "texelart",
            ["16x", "simplistic"], 1_200_000, "2023-08-01T10:00:00Z", "2024-07-01T10:00:00Z", ["Crisp blocks", "Clean sky"],
            [
                new("1.0", ["1.20.1", "1.21.1"], ["minecraft"], "2023-08-01T10:00:00Z", []),
                new("2.0", ["1.20.1", "1.21.1"], ["minecraft"], "2024-07-01T10:00:00Z", [])
            ]),
        new("S0ftShdw", "soft-shadows", "Soft Shadows", "shader", "Soft shadows and warm light for a beautiful world.", "lumen",
            ["shadows", "medium"], 700_000, "2024-01-10T10:00:00Z", "2024-11-01T10:00:00Z", ["Soft shadows", "Night sky"],
            [
                new("1.0", ["1.20.1", "1.21.1"], ["iris", "optifine"], "2024-01-10T10:00:00Z", []),
                new("1.1", ["1.20.1", "1.21.1"], ["iris", "optifine"], "2024-11-01T10:00:00Z", [])
            ]),
        new("SkyW4rdP", "skyward-pack", "Skyward Pack", "modpack", "A light modpack for sky island adventure with friends.", "cloudcrew",
            ["adventure", "multiplayer"], 300_000, "2024-04-01T10:00:00Z", "2024-06-20T10:00:00Z", ["Sky islands"],
            [
                new("1.0.0", ["1.20.1"], ["fabric"], "2024-04-01T10:00:00Z", Bundles: ["fastrender-1.0.0", "corelib-2.0.0"], LoaderVersion: "0.16.10"),
                new("1.1.0", ["1.20.1"], ["fabric"], "2024-06-20T10:00:00Z", Bundles: ["fastrender-1.1.0", "corelib-2.0.0"], LoaderVersion: "0.16.10")
            ])
    ];

    /// <summary>
    /// CurseForge categories: (id, classId, name, slug).
    /// </summary>
    public static readonly IReadOnlyList<(int Id, int ClassId, string Name, string Slug)> CurseForgeCategories =
    [
        (406, 6, "World Gen", "world-gen"),
        (422, 6, "Adventure and RPG", "adventure-rpg"),
        (393, 12, "16x", "16x"),
        (4475, 4471, "Adventure and RPG", "adventure-and-rpg")
    ];

    public static readonly IReadOnlyList<CurseForgeStubProject> CurseForgeProjects =
    [
        new(1001, "better-caves", "Better Caves", 6, "Bigger and deeper caves for adventure.", "cavefolk", [406, 422],
            1_800_000, "2023-09-01T10:00:00Z", "2024-05-01T10:00:00Z", ["Deeper caves"],
            [
                new(5001, "Better Caves 1.0.0", "better-caves-1.0.0.jar", ["1.20.1", "Forge", "Fabric"], "2023-09-01T10:00:00Z"),
                new(5002, "Better Caves 1.1.0", "better-caves-1.1.0.jar", ["1.20.1", "Forge", "Fabric"], "2024-05-01T10:00:00Z")
            ]),
        new(2001, "faithful-lite", "Faithful Lite", 12, "Clean textures with the feel of the game.", "faithfulteam", [393],
            2_200_000, "2023-07-01T10:00:00Z", "2024-02-01T10:00:00Z", ["Clean blocks"],
            [new(6001, "Faithful Lite 1.20.1", "faithful-lite-1.20.1.zip", ["1.20.1"], "2024-02-01T10:00:00Z")]),
        new(3001, "cave-pack", "Cave Pack", 4471, "A modpack for cave adventure.", "cavefolk", [4475],
            150_000, "2024-01-15T10:00:00Z", "2024-05-10T10:00:00Z", ["Cave camp"],
            [
                new(7001, "Cave Pack 1.0.0", "cave-pack-1.0.0.zip", ["1.20.1", "Forge"], "2024-01-15T10:00:00Z", [(1001, 5001)], "47.3.0"),
                new(7002, "Cave Pack 1.1.0", "cave-pack-1.1.0.zip", ["1.20.1", "Forge"], "2024-05-10T10:00:00Z", [(1001, 5002)], "47.3.0")
            ])
    ];

    public static (ModrinthStubProject Project, ModrinthStubVersion Version)? FindModrinthVersion(string versionId)
    {
        foreach (var project in ModrinthProjects)
        {
            foreach (var version in project.Versions.Where(version => ModrinthStubProject.VersionId(project, version) == versionId))
            {
                return (project, version);
            }
        }

        return null;
    }

    public static (CurseForgeStubProject Project, CurseForgeStubFile File)? FindCurseForgeFile(int fileId)
    {
        foreach (var project in CurseForgeProjects)
        {
            foreach (var file in project.Files.Where(file => file.Id == fileId))
            {
                return (project, file);
            }
        }

        return null;
    }

    /// <summary>
    /// The bytes of a Modrinth version's file; <paramref name="baseUrl" /> goes into .mrpack download links.
    /// </summary>
    public static byte[] ModrinthFile(ModrinthStubProject project, ModrinthStubVersion version, string baseUrl) =>
        Built.GetOrAdd("mr:" + ModrinthStubProject.VersionId(project, version) + baseUrl, _ => project.ProjectType switch
        {
            "mod" => Jar(project.Slug, project.Title, version.VersionNumber, version.Loaders),
            "resourcepack" => StubFiles.Zip(("pack.mcmeta", Json(new { pack = new { pack_format = 15, description = project.Title + " " + version.VersionNumber } })),
                ("pack.png", Png(project.Slug))),
            "shader" => StubFiles.Zip(("shaders/shaders.properties", Encoding.UTF8.GetBytes("version=" + version.VersionNumber + "\n")),
                ("shaders/composite.fsh", Encoding.UTF8.GetBytes("#version 120\nvoid main() { gl_FragColor = vec4(0.5); }\n"))),
            _ => Mrpack(project, version, baseUrl)
        });

    public static byte[] CurseForgeFile(CurseForgeStubProject project, CurseForgeStubFile file) =>
        Built.GetOrAdd("cf:" + file.Id, _ => project.ClassId switch
        {
            6 => Jar(project.Slug.Replace("-", string.Empty), project.Name, file.FileName.Split('-')[^1].Replace(".jar", string.Empty),
                file.GameVersions.Select(name => name.ToLowerInvariant()).ToArray()),
            12 => StubFiles.Zip(("pack.mcmeta", Json(new { pack = new { pack_format = 15, description = file.DisplayName } })), ("pack.png", Png(project.Slug))),
            _ => StubFiles.Zip(
                ("manifest.json", Json(new
                {
                    minecraft = new
                    {
                        version = file.GameVersions.First(name => char.IsDigit(name[0])),
                        modLoaders = new[] { new { id = file.GameVersions.First(name => char.IsLetter(name[0])).ToLowerInvariant() + "-" + file.LoaderVersion, primary = true } }
                    },
                    manifestType = "minecraftModpack",
                    manifestVersion = 1,
                    name = project.Name,
                    version = file.FileName.Split('-')[^1].Replace(".zip", string.Empty),
                    author = project.Author,
                    files = (file.PackFiles ?? []).Select(pair => new { projectID = pair.ProjectId, fileID = pair.FileId, required = true }),
                    overrides = "overrides"
                })),
                ("overrides/config/cave.txt", Encoding.UTF8.GetBytes(file.DisplayName + "\n")))
        });

    public static string Sha512(byte[] data) => Convert.ToHexStringLower(SHA512.HashData(data));

    /// <summary>
    /// A 4x4 PNG whose colour comes from <paramref name="name" />.
    /// </summary>
    public static byte[] Png(string name)
    {
        var hash = SHA1.HashData(Encoding.UTF8.GetBytes(name));
        const int size = 4;
        var raw = new byte[size * (1 + size * 3)];
        for (var row = 0; row < size; row++)
        {
            for (var x = 0; x < size; x++)
            {
                Array.Copy(hash, 0, raw, row * (1 + size * 3) + 1 + x * 3, 3);
            }
        }

        using var compressed = new MemoryStream();
        using (var zlib = new ZLibStream(compressed, CompressionLevel.Optimal, leaveOpen: true))
        {
            zlib.Write(raw);
        }

        var header = new byte[13];
        header[3] = size;
        header[7] = size;
        header[8] = 8;
        header[9] = 2;
        using var png = new MemoryStream();
        png.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
        WriteChunk(png, "IHDR", header);
        WriteChunk(png, "IDAT", compressed.ToArray());
        WriteChunk(png, "IEND", []);
        return png.ToArray();
    }

    private static byte[] Jar(string modId, string name, string version, string[] loaders)
    {
        var entries = new List<(string, byte[])>();
        if (loaders.Any(loader => loader is "fabric" or "quilt"))
        {
            entries.Add(("fabric.mod.json", Json(new { schemaVersion = 1, id = modId, version, name, environment = "*" })));
        }

        if (loaders.Any(loader => loader is "forge" or "neoforge"))
        {
            entries.Add(("META-INF/mods.toml", Encoding.UTF8.GetBytes(
                $"modLoader=\"javafml\"\nloaderVersion=\"[1,)\"\nlicense=\"MIT\"\n\n[[mods]]\nmodId=\"{modId}\"\nversion=\"{version}\"\ndisplayName=\"{name}\"\n")));
        }

        entries.Add(($"{modId}/Main.class", [0xCA, 0xFE, 0xBA, 0xBE]));
        return StubFiles.Zip(entries);
    }

    private static byte[] Mrpack(ModrinthStubProject project, ModrinthStubVersion version, string baseUrl)
    {
        var files = (version.Bundles ?? []).Select(versionId =>
        {
            var (modProject, modVersion) = FindModrinthVersion(versionId)!.Value;
            var bytes = ModrinthFile(modProject, modVersion, baseUrl);
            var fileName = modProject.FileName(modVersion);
            return new
            {
                path = "mods/" + fileName,
                hashes = new { sha1 = StubFiles.Sha1(bytes), sha512 = Sha512(bytes) },
                env = new { client = "required", server = "required" },
                downloads = new[] { $"{baseUrl}/files/modrinth/{versionId}/{fileName}" },
                fileSize = bytes.Length
            };
        }).ToList();
        return StubFiles.Zip(
            ("modrinth.index.json", Json(new
            {
                formatVersion = 1,
                game = "minecraft",
                versionId = version.VersionNumber,
                name = project.Title,
                summary = project.Description,
                files,
                dependencies = new Dictionary<string, string>
                {
                    ["minecraft"] = version.GameVersions[0],
                    [version.Loaders[0] is "fabric" or "quilt" ? version.Loaders[0] + "-loader" : version.Loaders[0]] = version.LoaderVersion!
                }
            })),
            ("overrides/config/skyward.txt", Encoding.UTF8.GetBytes($"{project.Title} {version.VersionNumber}\n")));
    }

    private static byte[] Json(object value) => JsonSerializer.SerializeToUtf8Bytes(value, JsonOptions);

    private static void WriteChunk(Stream png, string type, byte[] data)
    {
        var typeBytes = Encoding.ASCII.GetBytes(type);
        png.Write(BigEndian((uint)data.Length));
        png.Write(typeBytes);
        png.Write(data);
        png.Write(BigEndian(Crc32([.. typeBytes, .. data])));
    }

    private static byte[] BigEndian(uint value) => [(byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value];

    private static uint Crc32(byte[] data)
    {
        var crc = 0xFFFFFFFFu;
        foreach (var b in data)
        {
            crc ^= b;
            for (var bit = 0; bit < 8; bit++)
            {
                crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
        }

        return ~crc;
    }
}
