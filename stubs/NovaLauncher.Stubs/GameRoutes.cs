// Stand-in for the game file hosts: the version JSONs, client jars, libraries and asset index and
// objects of the Minecraft download servers, the Fabric/Quilt loader profile JSONs, and the
// Forge/NeoForge installer jars. Every file is made by code and tiny; the client jar holds the
// game stand-in (GameStandIn.cs) and the installers hold the installer stand-in.
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;

namespace NovaLauncher.Stubs;

public static class GameRoutes
{
    public const string AssetsPath = "/assets";
    private const string LibrariesPath = "/libraries";

    /// <summary>
    /// The two asset objects of every version: name → content.
    /// </summary>
    private static readonly (string Name, string Content)[] AssetObjects =
    [
        ("minecraft/lang/en_us.json", "{\"stand-in\":\"English\"}"),
        ("minecraft/sounds.json", "{}")
    ];

    private static readonly ConcurrentDictionary<string, byte[]> Files = new();

    private static readonly string[] GameArguments =
    [
        "--username", "${auth_player_name}", "--version", "${version_name}", "--gameDir", "${game_directory}",
        "--assetsDir", "${assets_root}", "--assetIndex", "${assets_index_name}", "--uuid", "${auth_uuid}",
        "--accessToken", "${auth_access_token}", "--userType", "${user_type}", "--versionType", "${version_type}"
    ];

    public static void Register(RouteTable routes)
    {
        routes
            .MapGet("/mc/versions/{file}", request => WithVersion(request, "file", ".json", id => StubResponse.Json(VersionJson(request.BaseUrl, id))))
            .MapGet("/mc/client/{file}", request => WithVersion(request, "file", ".jar", _ => StubResponse.Bytes(ClientJar())))
            .MapGet("/mc/indexes/{file}", request => WithVersion(request, "file", ".json", _ => StubResponse.Bytes(AssetIndex())))
            .MapGet(AssetsPath + "/{prefix}/{hash}", AssetObject)
            .MapGet(LibrariesPath + "/{g1}/{g2}/{artifact}/{version}/{file}", request => StubResponse.Bytes(Library(request["artifact"], request["file"])))
            .MapGet(VersionMetadataRoutes.FabricMetaPath + "/versions/loader/{mc}/{loader}/profile/json", request =>
                LoaderProfile(request, "fabric", "net.fabricmc:fabric-loader", VersionMetadataRoutes.FabricLoaders.Select(loader => loader.Version)))
            .MapGet(VersionMetadataRoutes.QuiltMetaPath + "/versions/loader/{mc}/{loader}/profile/json", request =>
                LoaderProfile(request, "quilt", "org.quiltmc:quilt-loader", VersionMetadataRoutes.QuiltLoaders))
            .MapGet(VersionMetadataRoutes.ForgeMavenPath + "/net/minecraftforge/forge/{version}/{file}", ForgeInstaller)
            .MapGet(VersionMetadataRoutes.NeoForgeMavenPath + "/net/neoforged/neoforge/{version}/{file}", NeoForgeInstaller);
    }

    private static StubResponse WithVersion(
        StubRequest request,
        string routeValue,
        string extension,
        Func<string, StubResponse> answer)
    {
        var file = request[routeValue];
        var id = file.EndsWith(extension, StringComparison.Ordinal) ? file[..^extension.Length] : string.Empty;
        return VersionMetadataRoutes.MinecraftVersions.Any(version => version.Id == id) ? answer(id) : StubResponse.NotFound(request.Path);
    }

    /// <summary>
    /// Versions from 1.13 on have "arguments" with rules and Quick Play features; older ones have
    /// "minecraftArguments" and a natives library to extract.
    /// </summary>
    internal static object VersionJson(string baseUrl, string id)
    {
        // javaVersion is always java-runtime-gamma 17, and the asset index id equals the game
        // version id. Minecraft's own version JSONs name Java 8 for old versions, have separate
        // asset index ids, and carry releaseTime, time and logging, which are absent here.
        var legacy = IsLegacy(id);
        var libraries = new List<object> { LibraryEntry(baseUrl, "org.standin:common:1.0") };
        if (legacy)
        {
            libraries.Add(new
            {
                name = "org.standin:natives:1.0",
                downloads = new
                {
                    classifiers = new[] { "windows", "linux", "osx" }.ToDictionary(
                        os => "natives-" + os,
                        os => Download(baseUrl, "org/standin/natives/1.0/natives-1.0-natives-" + os + ".jar"))
                },
                natives = new { windows = "natives-windows", linux = "natives-linux", osx = "natives-osx" },
                extract = new { exclude = new[] { "META-INF/" } }
            });
        }
        else
        {
            foreach (var os in new[] { "windows", "linux", "osx" })
            {
                libraries.Add(LibraryEntry(baseUrl, $"org.standin:platform-{os}:1.0", new[] { new { action = "allow", os = new { name = os } } }));
            }
        }

        var assetIndex = AssetIndex();
        var client = ClientJar();
        return new Dictionary<string, object?>
        {
            ["id"] = id,
            ["type"] = VersionMetadataRoutes.MinecraftVersions.Single(version => version.Id == id).Type,
            ["mainClass"] = GameStandIn.GameMainClass,
            ["javaVersion"] = new { component = "java-runtime-gamma", majorVersion = 17 },
            ["assetIndex"] = new { id, sha1 = StubFiles.Sha1(assetIndex), size = assetIndex.Length, url = $"{baseUrl}/mc/indexes/{id}.json" },
            ["assets"] = id,
            ["downloads"] = new { client = new { sha1 = StubFiles.Sha1(client), size = client.Length, url = $"{baseUrl}/mc/client/{id}.jar" } },
            ["libraries"] = libraries,
            [legacy ? "minecraftArguments" : "arguments"] = legacy
                ? string.Join(' ', GameArguments)
                : new
                {
                    game = GameArguments.Cast<object>().Concat(
                    [
                        new { rules = new[] { new { action = "allow", features = new Dictionary<string, bool> { ["has_quick_plays_support"] = true } } }, value = new[] { "--quickPlayPath", "${quickPlayPath}" } },
                        new { rules = new[] { new { action = "allow", features = new Dictionary<string, bool> { ["is_quick_play_multiplayer"] = true } } }, value = new[] { "--quickPlayMultiplayer", "${quickPlayMultiplayer}" } },
                        new { rules = new[] { new { action = "allow", features = new Dictionary<string, bool> { ["is_demo_user"] = true } } }, value = new[] { "--demo" } }
                    ]),
                    jvm = new object[]
                    {
                        new { rules = new[] { new { action = "allow", os = new { name = "osx" } } }, value = new[] { "-XstartOnFirstThread" } },
                        "-Djava.library.path=${natives_directory}",
                        "-Dminecraft.launcher.brand=${launcher_name}",
                        "-Dminecraft.launcher.version=${launcher_version}",
                        "-cp",
                        "${classpath}"
                    }
                }
        };
    }

    private static StubResponse LoaderProfile(
        StubRequest request,
        string loaderName,
        string loaderArtifact,
        IEnumerable<string> loaders)
    {
        var (mc, loader) = (request["mc"], request["loader"]);
        if (!loaders.Contains(loader) || !VersionMetadataRoutes.MinecraftVersions.Any(version => version.Id == mc))
        {
            return StubResponse.Json(new { error = "no profile for this loader and game version" }, 400);
        }

        // mainClass is the game's main class here, not a loader launch class such as Fabric's
        // Knot, and only the loader and intermediary libraries are listed, without the mixin and
        // ASM libraries of the real profiles.
        return StubResponse.Json(new
        {
            id = $"{loaderName}-loader-{loader}-{mc}",
            inheritsFrom = mc,
            type = "release",
            mainClass = GameStandIn.GameMainClass,
            arguments = new { game = Array.Empty<string>(), jvm = new[] { $"-Dstandin.loader={loaderName}-{loader}" } },
            libraries = new[] { $"{loaderArtifact}:{loader}", $"net.fabricmc:intermediary:{mc}" }.Select(name =>
            {
                var jar = Library(name.Split(':')[1], MavenFile(name));
                return new { name, url = request.BaseUrl + LibrariesPath + "/", sha1 = StubFiles.Sha1(jar), size = jar.Length };
            })
        });
    }

    private static StubResponse ForgeInstaller(StubRequest request)
    {
        var version = request["version"];
        if (!VersionMetadataRoutes.ForgeVersions.Contains(version) || request["file"] != $"forge-{version}-installer.jar")
        {
            return StubResponse.NotFound(request.Path);
        }

        var (mc, forge) = (version[..version.IndexOf('-')], version[(version.IndexOf('-') + 1)..]);
        return Installer(request.BaseUrl, $"{mc}-forge-{forge}", mc, $"net.minecraftforge:forge:{version}:universal", "forge-" + forge);
    }

    private static StubResponse NeoForgeInstaller(StubRequest request)
    {
        var version = request["version"];
        if (!VersionMetadataRoutes.NeoForgeVersions.Contains(version) || request["file"] != $"neoforge-{version}-installer.jar")
        {
            return StubResponse.NotFound(request.Path);
        }

        // NeoForge 21.1.x is for Minecraft 1.21.1, 21.0.x for 1.21.
        var parts = version.Split('-')[0].Split('.');
        var mc = parts[1] == "0" ? "1." + parts[0] : $"1.{parts[0]}.{parts[1]}";
        return Installer(request.BaseUrl, "neoforge-" + version, mc, $"net.neoforged:neoforge:{version}:universal", "neoforge-" + version);
    }

    private static bool IsLegacy(string id) =>
        string.CompareOrdinal(VersionMetadataRoutes.MinecraftVersions.Single(version => version.Id == id).ReleaseTime, "2018") < 0;

    /// <summary>
    /// The installer stand-in with the loader's version JSON packed beside it, as in the real installers.
    /// Before 1.13 that JSON has the whole game command line in "minecraftArguments", as Forge wrote it then.
    /// </summary>
    private static StubResponse Installer(string baseUrl, string id, string mc, string library, string loader)
    {
        var versionJson = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object>
        {
            ["id"] = id,
            ["inheritsFrom"] = mc,
            ["type"] = "release",
            ["mainClass"] = GameStandIn.GameMainClass,
            [IsLegacy(mc) ? "minecraftArguments" : "arguments"] = IsLegacy(mc)
                ? string.Join(' ', GameArguments) + " --tweakClass net.minecraftforge.fml.common.launcher.FMLTweaker"
                : new { game = new[] { "--launchTarget", "forgeclient" }, jvm = new[] { "-Dstandin.loader=" + loader } },
            ["libraries"] = new[] { LibraryEntry(baseUrl, library) }
        });
        // The jar holds only the installer class and version.json, while real Forge and NeoForge
        // installers also carry install_profile.json and the libraries and processor data they
        // install.
        return StubResponse.Bytes(StubFiles.Zip(
        [
            ("META-INF/MANIFEST.MF", GameStandIn.Manifest(GameStandIn.InstallerMainClass)),
            ("standin/Installer.class", GameStandIn.ClassFile("standin/Installer.class")),
            ("version.json", versionJson)
        ]));
    }

    private static StubResponse AssetObject(StubRequest request)
    {
        var content = AssetObjects.Select(asset => Encoding.UTF8.GetBytes(asset.Content)).FirstOrDefault(bytes => StubFiles.Sha1(bytes) == request["hash"]);
        return content is not null && request["hash"].StartsWith(request["prefix"], StringComparison.Ordinal)
            ? StubResponse.Bytes(content)
            : StubResponse.NotFound(request.Path);
    }

    private static byte[] AssetIndex() => Files.GetOrAdd("asset-index", _ => JsonSerializer.SerializeToUtf8Bytes(new
    {
        objects = AssetObjects.ToDictionary(asset => asset.Name, asset =>
        {
            var bytes = Encoding.UTF8.GetBytes(asset.Content);
            return new { hash = StubFiles.Sha1(bytes), size = bytes.Length };
        })
    }));

    /// <summary>
    /// Every game version gets this same client jar, holding only the single game class.
    /// </summary>
    private static byte[] ClientJar() => Files.GetOrAdd("client", _ => StubFiles.Zip(
    [
        ("META-INF/MANIFEST.MF", GameStandIn.Manifest(GameStandIn.GameMainClass)),
        ("standin/Game.class", GameStandIn.ClassFile("standin/Game.class"))
    ]));

    /// <summary>
    /// A tiny jar; a natives jar holds a native library file and a META-INF folder to leave out.
    /// </summary>
    private static byte[] Library(string artifact, string file) => Files.GetOrAdd(file, _ => StubFiles.Zip(
        file.Contains("-natives-", StringComparison.Ordinal)
            ? [("META-INF/MANIFEST.MF", GameStandIn.Manifest(null)), ("standin-" + file.Split("-natives-")[1].Replace(".jar", ".native"), Encoding.UTF8.GetBytes(file))]
            : [("META-INF/MANIFEST.MF", GameStandIn.Manifest(null)), (artifact + ".txt", Encoding.UTF8.GetBytes(file))]));

    private static object LibraryEntry(string baseUrl, string name, object? rules = null)
    {
        var path = MavenPath(name);
        return rules is null
            ? new { name, downloads = new { artifact = Download(baseUrl, path) } }
            : new { name, downloads = new { artifact = Download(baseUrl, path) }, rules };
    }

    private static object Download(string baseUrl, string path)
    {
        var segments = path.Split('/');
        var jar = Library(segments[^3], segments[^1]);
        return new { path, sha1 = StubFiles.Sha1(jar), size = jar.Length, url = baseUrl + LibrariesPath + "/" + path };
    }

    /// <summary>
    /// "g1.g2:artifact:version[:classifier]" → "g1/g2/artifact/version/artifact-version[-classifier].jar".
    /// </summary>
    private static string MavenPath(string name)
    {
        var parts = name.Split(':');
        return $"{parts[0].Replace('.', '/')}/{parts[1]}/{parts[2]}/{MavenFile(name)}";
    }

    private static string MavenFile(string name)
    {
        var parts = name.Split(':');
        return $"{parts[1]}-{parts[2]}{(parts.Length > 3 ? "-" + parts[3] : string.Empty)}.jar";
    }
}
