/*
 * Installs an instance's game files into the shared folder and produces the merged version
 * description used to launch it. InstallAsync wraps InstallCoreAsync, which fetches the vanilla
 * version JSON, then libraries and client jar, then assets, then the loader's version JSON
 * (downloaded for Fabric and Quilt, produced by running an installer for Forge and NeoForge) and
 * its libraries, and finally extracts natives. Every download goes through EnsureFilesAsync, which
 * checks existing files by size and SHA-1 and hands the rest to the download queue, eight at a
 * time. TryLoadInstalledAsync, GetClasspath, GetNativesDirectory and ResolveJavaAsync serve
 * launching from the same paths and version data.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NovaLauncher.Application.Interfaces;
using NovaLauncher.Application.Models;
using NovaLauncher.Domain.Entities;
using NovaLauncher.Domain.Enums;
using NovaLauncher.Domain.Launching;
using NovaLauncher.Infrastructure.Configuration;
using NovaLauncher.Infrastructure.Downloads;

namespace NovaLauncher.Infrastructure.Launching;

/// <summary>
/// Installs an instance's game into the shared folder: versions/{id}/{id}.json and .jar,
/// libraries/, assets/indexes and assets/objects/xx/hash, plus the loader's version JSON. Every
/// file goes through the download queue with its SHA-1; files already there are skipped (repair
/// checks their SHA-1 first).
/// </summary>
public sealed class GameInstallService(
    HttpClient httpClient,
    DownloadQueueService downloadQueue,
    IOptions<LauncherOptions> options,
    IAppDataService appDataService,
    IInstanceWorkflowService instanceWorkflowService,
    IInstanceBackupService backupService,
    IJavaRuntimeRepository javaRuntimeRepository,
    ILogger<GameInstallService> logger)
{
    /// <summary>
    /// Size 0 means the size is unknown and not checked; a null Url means the file can't be fetched
    /// again; a null Sha1 means only presence and size are checked.
    /// </summary>
    private sealed record GameFile(string Path, string? Url, string? Sha1, long Size);

    private string SharedDirectory => appDataService.Paths.SharedDirectory;

    /// <summary>
    /// Installs (or with <paramref name="repair" /> re-verifies) the game of the instance and sets its
    /// status: Installed, or NeedsRepair when the install fails. Returns the version to launch.
    /// </summary>
    public async Task<GameVersion> InstallAsync(
        MinecraftInstance instance,
        bool repair,
        IProgress<InstallProgress> progress,
        CancellationToken cancellationToken)
    {
        try
        {
            if (repair)
            {
                // The world backup is taken before repair touches any files; if it throws, the
                // catch below still marks the instance NeedsRepair.
                await backupService.CreateWorldBackupAsync(instance, "before repair", cancellationToken).ConfigureAwait(false);
            }

            var version = await InstallCoreAsync(instance, repair, progress, cancellationToken).ConfigureAwait(false);
            // CancellationToken.None so the status is saved even if the caller's token is
            // cancelled right after the install finished.
            await instanceWorkflowService.SetStatusAsync(instance.Id, InstanceStatus.Installed, CancellationToken.None).ConfigureAwait(false);
            instance.Status = InstanceStatus.Installed;
            return version;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Cancellation is excluded by the filter, so a cancelled install leaves the status as
            // it was; only real failures mark NeedsRepair before the exception is rethrown.
            logger.LogWarning(exception, "Installing {Instance} failed.", instance.Name);
            await instanceWorkflowService.SetStatusAsync(instance.Id, InstanceStatus.NeedsRepair, CancellationToken.None).ConfigureAwait(false);
            instance.Status = InstanceStatus.NeedsRepair;
            throw;
        }
    }

    /// <summary>
    /// The installed version to launch, or null when its version JSONs are missing.
    /// </summary>
    public async Task<GameVersion?> TryLoadInstalledAsync(
        MinecraftInstance instance,
        CancellationToken cancellationToken)
    {
        // The loader's version JSON when a loader is set, else the vanilla one, chosen by
        // GetVersionId.
        var path = VersionJsonPath(GetVersionId(instance));
        if (!File.Exists(path))
        {
            return null;
        }

        var version = await GameVersionJson.ReadAsync<GameVersion>(path, cancellationToken).ConfigureAwait(false);
        // A version without InheritsFrom is complete on its own.
        if (version.InheritsFrom is not { } parentId)
        {
            return version;
        }

        var parentPath = VersionJsonPath(parentId);
        // A loader JSON is merged over its parent vanilla JSON; a missing parent means the install
        // is incomplete, so null is returned as if nothing were installed.
        return File.Exists(parentPath)
            ? GameVersionJson.Merge(version, await GameVersionJson.ReadAsync<GameVersion>(parentPath, cancellationToken).ConfigureAwait(false))
            : null;
    }

    /// <summary>
    /// The id of the version JSON an instance launches (the loader's ids follow their installers).
    /// </summary>
    private static string GetVersionId(MinecraftInstance instance) => instance.LoaderType switch
    {
        LoaderType.Fabric => $"fabric-loader-{instance.LoaderVersion}-{instance.MinecraftVersion}",
        LoaderType.Quilt => $"quilt-loader-{instance.LoaderVersion}-{instance.MinecraftVersion}",
        LoaderType.Forge => $"{instance.MinecraftVersion}-forge-{instance.LoaderVersion}",
        LoaderType.NeoForge => $"neoforge-{instance.LoaderVersion}",
        _ => instance.MinecraftVersion
    };

    /// <summary>
    /// The instance's Java runtime, else one of the wanted major version, else the default.
    /// </summary>
    public async Task<JavaRuntime> ResolveJavaAsync(
        MinecraftInstance instance,
        int? majorVersion,
        CancellationToken cancellationToken)
    {
        // Runtimes whose executable no longer exists are skipped, so an out-of-date stored list
        // does not pick a deleted runtime.
        var runtimes = (await javaRuntimeRepository.GetAllAsync(cancellationToken).ConfigureAwait(false))
            .Where(runtime => File.Exists(runtime.JavaPath))
            .ToList();
        // Preference order: the runtime chosen on the instance by id, then one with the wanted
        // major version (a default one first), then the default, then the first listed; with none
        // at all the exception asks the user to install Java.
        return (instance.JavaRuntimeId is { } id ? runtimes.FirstOrDefault(runtime => runtime.Id == id) : null)
            ?? runtimes.Where(runtime => runtime.MajorVersion == majorVersion).OrderByDescending(runtime => runtime.IsDefault).FirstOrDefault()
            ?? runtimes.FirstOrDefault(runtime => runtime.IsDefault)
            ?? runtimes.FirstOrDefault()
            ?? throw new InvalidOperationException("No Java runtime was found. Install Java, then detect it again in the launcher.");
    }

    /// <summary>
    /// The libraries allowed on this OS (not the natives), then the client jar.
    /// </summary>
    public IReadOnlyList<string> GetClasspath(GameVersion version) =>
    [
        .. AllowedLibraries(version)
            .Select(ArtifactFile)
            .OfType<GameFile>()
            .Select(file => file.Path)
            .Distinct(),
        ClientJarPath(version)
    ];

    /// <summary>
    /// Keyed by InheritsFrom when set, so a loader version shares the natives folder of its vanilla
    /// parent.
    /// </summary>
    public string GetNativesDirectory(GameVersion version) =>
        Path.Combine(SharedDirectory, "versions", version.InheritsFrom ?? version.Id, "natives");

    private async Task<GameVersion> InstallCoreAsync(
        MinecraftInstance instance,
        bool repair,
        IProgress<InstallProgress> progress,
        CancellationToken cancellationToken)
    {
        var vanillaId = instance.MinecraftVersion;
        // Progress 0 of 1 is reported before the manifest lookup so the stage shows activity while
        // it runs.
        progress.Report(new InstallProgress("Version", vanillaId + ".json", 0, 1));
        var vanillaPath = VersionJsonPath(vanillaId);
        // Fetched when missing, or on repair always checked against the manifest's SHA-1.
        if (repair || !File.Exists(vanillaPath))
        {
            var (url, sha1) = await FindManifestEntryAsync(vanillaId, cancellationToken).ConfigureAwait(false);
            // verifyHash is true so an existing file is hashed; with size 0 the size check is
            // skipped.
            await EnsureFilesAsync("Version", [new GameFile(vanillaPath, url, sha1, 0)], true, progress, cancellationToken).ConfigureAwait(false);
        }

        // All later stages read this file, so it must be in place before anything else is
        // downloaded.
        var vanilla = await GameVersionJson.ReadAsync<GameVersion>(vanillaPath, cancellationToken).ConfigureAwait(false);
        // A version without a client download gets a GameFile with no Url, which EnsureFilesAsync
        // accepts only if the jar is already present.
        var clientJar = vanilla.Downloads?.GetValueOrDefault("client");
        await EnsureFilesAsync(
                "Libraries",
                [.. LibraryFiles(vanilla), new GameFile(ClientJarPath(vanilla), clientJar?.Url, clientJar?.Sha1, clientJar?.Size ?? 0)],
                repair,
                progress,
                cancellationToken)
            .ConfigureAwait(false);
        // Assets come from the vanilla JSON only; the loader JSON is not consulted for them.
        await EnsureAssetsAsync(vanilla, repair, progress, cancellationToken).ConfigureAwait(false);

        var version = vanilla;
        if (instance.LoaderType != LoaderType.Vanilla)
        {
            // The loader step receives vanilla so Forge and NeoForge installers can run on
            // vanilla's required Java major version.
            var loader = await InstallLoaderAsync(instance, vanilla, repair, progress, cancellationToken).ConfigureAwait(false);
            await EnsureFilesAsync("Loader libraries", LibraryFiles(loader), repair, progress, cancellationToken).ConfigureAwait(false);
            // The merged version combines loader and vanilla, so natives extraction below and
            // later classpath building cover both.
            version = GameVersionJson.Merge(loader, vanilla);
        }

        // Runs after all library downloads because it opens the natives jars from disk; on repair
        // existing native files are overwritten.
        ExtractNatives(version, repair);
        return version;
    }

    private async Task<(string Url, string? Sha1)> FindManifestEntryAsync(
        string versionId,
        CancellationToken cancellationToken)
    {
        // The whole manifest is fetched on each lookup and parsed straight from the stream.
        await using var stream = await httpClient.GetStreamAsync(options.Value.VersionManifestUrl, cancellationToken).ConfigureAwait(false);
        using var manifest = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
        foreach (var entry in manifest.RootElement.GetProperty("versions").EnumerateArray())
        {
            if (entry.GetProperty("id").GetString() == versionId)
            {
                // The first entry with the exact id wins; an entry without sha1 yields null, while
                // a missing url property makes GetProperty throw.
                return (entry.GetProperty("url").GetString()!, entry.TryGetProperty("sha1", out var sha1) ? sha1.GetString() : null);
            }
        }

        // An id absent from the manifest fails the install and, through InstallAsync, marks the
        // instance NeedsRepair.
        throw new InvalidOperationException($"Minecraft {versionId} is not in the version manifest.");
    }

    private async Task<GameVersion> InstallLoaderAsync(
        MinecraftInstance instance,
        GameVersion vanilla,
        bool repair,
        IProgress<InstallProgress> progress,
        CancellationToken cancellationToken)
    {
        // Every non-vanilla loader needs a loader version; without one the install stops here.
        var loaderVersion = instance.LoaderVersion
            ?? throw new InvalidOperationException($"Choose a {instance.LoaderType} version for {instance.Name}.");
        var id = GetVersionId(instance);
        var path = VersionJsonPath(id);
        // An existing loader JSON is reused outside repair; repair always fetches or regenerates
        // it.
        if (repair || !File.Exists(path))
        {
            var mc = instance.MinecraftVersion;
            switch (instance.LoaderType)
            {
                case LoaderType.Fabric or LoaderType.Quilt:
                    var meta = instance.LoaderType == LoaderType.Fabric ? options.Value.FabricMetaUrl : options.Value.QuiltMetaUrl;
                    // Both segments are URL-escaped; e.g. game 1.20.1 and loader 0.15.0 give
                    // …/versions/loader/1.20.1/0.15.0/profile/json.
                    var profileUrl = $"{meta.TrimEnd('/')}/versions/loader/{Uri.EscapeDataString(mc)}/{Uri.EscapeDataString(loaderVersion)}/profile/json";
                    // verifyHash true with no Sha1 but a Url makes IsValidAsync return false, so
                    // the profile is always downloaded here.
                    await EnsureFilesAsync("Loader", [new GameFile(path, profileUrl, null, 0)], true, progress, cancellationToken).ConfigureAwait(false);
                    break;
                default:
                    var installerUrl = instance.LoaderType == LoaderType.Forge
                        ? $"{options.Value.ForgeMavenUrl.TrimEnd('/')}/net/minecraftforge/forge/{mc}-{loaderVersion}/forge-{mc}-{loaderVersion}-installer.jar"
                        : $"{options.Value.NeoForgeMavenUrl.TrimEnd('/')}/net/neoforged/neoforge/{loaderVersion}/neoforge-{loaderVersion}-installer.jar";
                    // Installers are cached under installers/ by file name, so the same loader
                    // version is not downloaded again outside repair.
                    var installer = Path.Combine(SharedDirectory, "installers", Path.GetFileName(installerUrl));
                    await EnsureFilesAsync("Loader", [new GameFile(installer, installerUrl, null, 0)], repair, progress, cancellationToken).ConfigureAwait(false);
                    // The installer runs on the Java the game itself would use, preferring
                    // vanilla's required major version.
                    var java = await ResolveJavaAsync(instance, vanilla.JavaVersion?.MajorVersion, cancellationToken).ConfigureAwait(false);
                    await RunInstallerAsync(java.JavaPath, installer, cancellationToken).ConfigureAwait(false);
                    // A zero exit code is not enough; the installer must also have written the
                    // expected version JSON.
                    if (!File.Exists(path))
                    {
                        throw new InvalidOperationException($"The {instance.LoaderType} installer did not write the version {id}.");
                    }

                    break;
            }
        }

        return await GameVersionJson.ReadAsync<GameVersion>(path, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs "java -jar installer.jar --installClient {shared folder}", as the installers expect.
    /// </summary>
    private async Task RunInstallerAsync(string javaPath, string installerPath, CancellationToken cancellationToken)
    {
        // The installers refuse a folder without a launcher profile file.
        var profiles = Path.Combine(SharedDirectory, "launcher_profiles.json");
        if (!File.Exists(profiles))
        {
            // A minimal JSON with an empty profiles object is written only when no such file
            // exists; an existing one is left untouched.
            await File.WriteAllTextAsync(profiles, "{\"profiles\":{}}", cancellationToken).ConfigureAwait(false);
        }

        var startInfo = new ProcessStartInfo(javaPath)
        {
            WorkingDirectory = SharedDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // ArgumentList passes each argument separately, so paths with spaces need no quoting.
        foreach (var argument in new[] { "-jar", installerPath, "--installClient", SharedDirectory })
        {
            startInfo.ArgumentList.Add(argument);
        }

        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("The loader installer could not be started.");
        try
        {
            // Both streams are read while the process runs, since waiting for exit first could
            // stall the installer once a pipe buffer fills.
            var output = process.StandardOutput.ReadToEndAsync(cancellationToken);
            var errors = process.StandardError.ReadToEndAsync(cancellationToken);
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
            // Standard output and then standard error are joined for the log and the error
            // message.
            var text = (await output.ConfigureAwait(false)) + (await errors.ConfigureAwait(false));
            logger.LogInformation("Loader installer {Installer} exited with {Code}: {Output}", installerPath, process.ExitCode, text);
            if (process.ExitCode != 0)
            {
                // Only the last non-empty trimmed line of the combined output goes into the
                // exception; the full text is in the log above.
                var lastLine = text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).LastOrDefault();
                throw new InvalidOperationException($"The loader installer failed (exit code {process.ExitCode}): {lastLine}");
            }
        }
        catch (OperationCanceledException)
        {
            // On cancellation the installer and its child processes are killed before the
            // exception continues.
            process.Kill(entireProcessTree: true);
            throw;
        }
    }

    private async Task EnsureAssetsAsync(
        GameVersion version,
        bool repair,
        IProgress<InstallProgress> progress,
        CancellationToken cancellationToken)
    {
        // A version without an asset index has no assets to install.
        if (version.AssetIndex is not { } index)
        {
            return;
        }

        // Indexes are stored by index id, so versions sharing an index share one file.
        var indexPath = Path.Combine(SharedDirectory, "assets", "indexes", index.Id + ".json");
        await EnsureFilesAsync("Asset index", [new GameFile(indexPath, index.Url, index.Sha1, index.Size)], repair, progress, cancellationToken).ConfigureAwait(false);
        var document = await GameVersionJson.ReadAsync<AssetIndexDocument>(indexPath, cancellationToken).ConfigureAwait(false);
        var assetsUrl = options.Value.AssetsUrl.TrimEnd('/');
        // Many asset names can share a hash, so objects are deduplicated by hash; a hash starting
        // "ab" is stored at assets/objects/ab/<hash>, fetched from <AssetsUrl>/ab/<hash>, and also
        // serves as the expected SHA-1.
        var objects = document.Objects.Values
            .DistinctBy(asset => asset.Hash)
            .Select(asset => new GameFile(
                Path.Combine(SharedDirectory, "assets", "objects", asset.Hash[..2], asset.Hash),
                $"{assetsUrl}/{asset.Hash[..2]}/{asset.Hash}",
                asset.Hash,
                asset.Size))
            .ToList();
        await EnsureFilesAsync("Assets", objects, repair, progress, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Downloads each file that is missing or invalid. A file of the expected size counts as valid;
    /// with <paramref name="verifyHash" /> (repair) its SHA-1 is checked too.
    /// </summary>
    private async Task EnsureFilesAsync(
        string stage,
        IReadOnlyList<GameFile> files,
        bool verifyHash,
        IProgress<InstallProgress> progress,
        CancellationToken cancellationToken)
    {
        // Deduplicating by path keeps two parallel tasks from writing the same file, e.g. a
        // library listed twice.
        var unique = files.DistinctBy(file => file.Path).ToList();
        var completed = 0;
        // At most eight files are checked or downloaded at once; an exception stops further files
        // from starting and surfaces from this await.
        await Parallel.ForEachAsync(
                unique,
                new ParallelOptions { MaxDegreeOfParallelism = 8, CancellationToken = cancellationToken },
                async (file, token) =>
                {
                    if (!await IsValidAsync(file, verifyHash, token).ConfigureAwait(false))
                    {
                        // A file that is invalid and has no Url can't be recovered, which fails
                        // the whole stage.
                        if (string.IsNullOrEmpty(file.Url))
                        {
                            throw new InvalidDataException($"{Path.GetFileName(file.Path)} is missing or damaged and has no download address.");
                        }

                        // The expected SHA-1 is passed along so the download queue can check the
                        // new file.
                        await downloadQueue.DownloadAsync(file.Url, file.Path, file.Sha1, null, token).ConfigureAwait(false);
                    }

                    // Interlocked keeps the counter exact across parallel tasks; e.g. the 3rd of 8
                    // files reports 37.5 percent, and files already valid count as done too.
                    var done = Interlocked.Increment(ref completed);
                    progress.Report(new InstallProgress(stage, Path.GetFileName(file.Path), done, unique.Count, done * 100.0 / unique.Count));
                })
            .ConfigureAwait(false);
    }

    private static async Task<bool> IsValidAsync(GameFile file, bool verifyHash, CancellationToken cancellationToken)
    {
        var info = new FileInfo(file.Path);
        // A wrong length, when the size is known, marks the file invalid without hashing it.
        if (!info.Exists || (file.Size > 0 && info.Length != file.Size))
        {
            return false;
        }

        // Without a hash, repair fetches the file again where it has an address; otherwise, and
        // outside repair when the size is known, the size check above suffices.
        if (string.IsNullOrEmpty(file.Sha1))
        {
            return !verifyHash || string.IsNullOrEmpty(file.Url);
        }

        // Outside repair a known size is trusted; a file of unknown size (0) is hashed even
        // outside repair.
        if (!verifyHash && file.Size > 0)
        {
            return true;
        }

        await using var stream = info.OpenRead();
        // Compared case-insensitively, so upper-case hex in the metadata also matches.
        var hash = Convert.ToHexStringLower(await SHA1.HashDataAsync(stream, cancellationToken).ConfigureAwait(false));
        return hash.Equals(file.Sha1, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Libraries whose rules reject the current OS are dropped everywhere: downloads, classpath and
    /// natives.
    /// </summary>
    private static IEnumerable<GameLibrary> AllowedLibraries(GameVersion version) =>
        version.Libraries.Where(library => GameRules.Allows(library.Rules, GameRules.CurrentOs));

    private IReadOnlyList<GameFile> LibraryFiles(GameVersion version)
    {
        var files = new List<GameFile>();
        foreach (var library in AllowedLibraries(version))
        {
            // A library can contribute a jar, a natives jar, both, or neither.
            if (ArtifactFile(library) is { } artifact)
            {
                files.Add(artifact);
            }

            if (NativesFile(library) is { } natives)
            {
                files.Add(natives);
            }
        }

        return files;
    }

    private GameFile? ArtifactFile(GameLibrary library)
    {
        if (library.Downloads?.Artifact is { } artifact)
        {
            // The artifact's own path is used when given, else one derived from the library name
            // by GameRules.MavenPath.
            return new GameFile(LibraryPath(artifact.Path ?? GameRules.MavenPath(library.Name)), artifact.Url, artifact.Sha1, artifact.Size);
        }

        // A natives-only library (old versions) has no jar of its own.
        if (library.Natives is not null)
        {
            return null;
        }

        var path = GameRules.MavenPath(library.Name);
        // Without a downloads block the URL is the repository base in library.Url plus the Maven
        // path; without a repository the file has no Url and must already exist.
        return new GameFile(LibraryPath(path), library.Url is { Length: > 0 } repository ? $"{repository.TrimEnd('/')}/{path}" : null, library.Sha1, library.Size);
    }

    private GameFile? NativesFile(GameLibrary library)
    {
        // Only libraries with a natives classifier for the current OS produce a natives file.
        if (library.Natives?.GetValueOrDefault(GameRules.CurrentOs) is not { } classifier)
        {
            return null;
        }

        // e.g. natives-windows-${arch} becomes natives-windows-64 on a 64-bit OS.
        classifier = classifier.Replace("${arch}", Environment.Is64BitOperatingSystem ? "64" : "32");
        // Looked up by the substituted classifier; without a matching download the path comes from
        // the name plus classifier and there is no Url.
        var download = library.Downloads?.Classifiers?.GetValueOrDefault(classifier);
        return new GameFile(
            LibraryPath(download?.Path ?? GameRules.MavenPath($"{library.Name}:{classifier}")),
            download?.Url,
            download?.Sha1,
            download?.Size ?? 0);
    }

    /// <summary>
    /// Unpacks the natives jars of old versions into versions/{id}/natives, leaving out the excluded entries.
    /// </summary>
    private void ExtractNatives(GameVersion version, bool replace)
    {
        var nativesDirectory = GetNativesDirectory(version);
        // The separator is appended so the prefix check below can't match a sibling folder whose
        // name merely begins with natives.
        var root = Path.GetFullPath(nativesDirectory) + Path.DirectorySeparatorChar;
        foreach (var library in AllowedLibraries(version))
        {
            if (NativesFile(library) is not { } natives)
            {
                continue;
            }

            // Created only once some library actually has natives.
            Directory.CreateDirectory(nativesDirectory);
            // The natives jar must already exist; EnsureFilesAsync fetched it in the library
            // stages.
            using var archive = ZipFile.OpenRead(natives.Path);
            foreach (var entry in archive.Entries)
            {
                var excluded = library.Extract?.Exclude?.Any(prefix => entry.FullName.StartsWith(prefix, StringComparison.Ordinal)) == true;
                var target = Path.GetFullPath(Path.Combine(nativesDirectory, entry.FullName));
                // Skipped: entries under an excluded prefix, directory entries, entries whose path
                // resolves outside the natives folder, and, outside repair, files already
                // extracted.
                if (excluded || entry.FullName.EndsWith('/') || !target.StartsWith(root, StringComparison.Ordinal) || (!replace && File.Exists(target)))
                {
                    continue;
                }

                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // Overwriting matters only when replace is set; otherwise only new files reach
                // this point.
                entry.ExtractToFile(target, overwrite: true);
            }
        }
    }

    private string LibraryPath(string relativePath) => Path.Combine(SharedDirectory, "libraries", relativePath);

    /// <summary>
    /// e.g. id 1.20.1 gives versions/1.20.1/1.20.1.json under the shared folder.
    /// </summary>
    private string VersionJsonPath(string id) => Path.Combine(SharedDirectory, "versions", id, id + ".json");

    private string ClientJarPath(GameVersion version)
    {
        // A loader version reuses its parent's client jar, so only the vanilla jar is stored.
        var id = version.InheritsFrom ?? version.Id;
        return Path.Combine(SharedDirectory, "versions", id, id + ".jar");
    }
}
