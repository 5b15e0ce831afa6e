using System.Globalization;
using System.IO.Compression;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using NovaLauncher.Application.Interfaces;
using NovaLauncher.Application.Models;
using NovaLauncher.Domain.Entities;
using NovaLauncher.Domain.Enums;
using NovaLauncher.Infrastructure.Downloads;
using NovaLauncher.Infrastructure.Files;
using static NovaLauncher.Infrastructure.Content.ContentDownloads;

namespace NovaLauncher.Infrastructure.Content;

/// <summary>
/// Installs mod jars into {GameDirectory}/mods and records them in installed-mods.json in the
/// instance folder. A disabled mod keeps its record; its file is renamed to "*.jar.disabled".
/// </summary>
public sealed class ModInstallationService(
    IAppDataService appDataService,
    IInstanceWorkflowService instanceWorkflowService,
    IModrinthClient modrinthClient,
    ICurseForgeClient curseForgeClient,
    DownloadQueueService downloadQueue,
    ILogger<ModInstallationService> logger) : IModInstallationService
{
    private const string RecordsFileName = "installed-mods.json";
    private const string DisabledSuffix = ".disabled";
    private readonly SemaphoreSlim _gate = new(1, 1);

    public async Task<IReadOnlyList<InstalledMod>> GetInstalledModsAsync(
        Guid instanceId,
        CancellationToken cancellationToken = default)
    {
        var instance = await instanceWorkflowService.GetByIdAsync(instanceId, cancellationToken).ConfigureAwait(false);
        return instance is null ? [] : await _gate.LockedAsync(() => ReadAsync(instance, cancellationToken), cancellationToken).ConfigureAwait(false);
    }

    public Task<InstalledMod> InstallLocalFileAsync(
        MinecraftInstance instance,
        string filePath,
        IProgress<InstallProgress> progress,
        CancellationToken cancellationToken = default) =>
        _gate.LockedAsync(async () =>
        {
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException("The mod file was not found.", filePath);
            }

            if (!filePath.EndsWith(".jar", StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Choose a .jar file.");
            }

            var fileName = Path.GetFileName(filePath);
            progress.Report(new InstallProgress("Importing", fileName, 0, 1));
            var (name, version) = ReadJarMetadata(filePath);
            var destination = Path.Combine(ModsDirectory(instance), fileName);
            Directory.CreateDirectory(ModsDirectory(instance));
            if (!string.Equals(Path.GetFullPath(filePath), Path.GetFullPath(destination), StringComparison.OrdinalIgnoreCase))
            {
                File.Copy(filePath, destination, overwrite: true);
            }

            var records = await ReadAsync(instance, cancellationToken).ConfigureAwait(false);
            var mod = new InstalledMod
            {
                Name = name ?? Path.GetFileNameWithoutExtension(fileName),
                VersionNumber = version ?? string.Empty,
                FileName = fileName
            };
            Place(records, records.FirstOrDefault(record => SameText(record.FileName, fileName)), mod, destination);
            await WriteAsync(instance, records).ConfigureAwait(false);
            progress.Report(new InstallProgress("Imported", fileName, 1, 1, 100));
            return mod;
        }, cancellationToken);

    public Task<IReadOnlyList<InstalledModUpdateSummary>> CheckForUpdatesAsync(
        MinecraftInstance instance,
        CancellationToken cancellationToken = default) =>
        _gate.LockedAsync(() => CheckCoreAsync(instance, cancellationToken), cancellationToken);

    public Task<InstalledMod> UpdateAsync(
        MinecraftInstance instance,
        Guid installedModId,
        IProgress<InstallProgress> progress,
        CancellationToken cancellationToken = default) =>
        _gate.LockedAsync(async () =>
        {
            var records = await ReadAsync(instance, cancellationToken).ConfigureAwait(false);
            var mod = records.FirstOrDefault(record => record.Id == installedModId)
                ?? throw new InvalidOperationException("The mod is no longer installed in this instance.");
            return await UpdateCoreAsync(instance, records, mod, progress, cancellationToken).ConfigureAwait(false);
        }, cancellationToken);

    public Task<ModInstallResult> UpdateAllAsync(
        MinecraftInstance instance,
        IProgress<InstallProgress> progress,
        CancellationToken cancellationToken = default) =>
        _gate.LockedAsync(async () =>
        {
            var updates = await CheckCoreAsync(instance, cancellationToken).ConfigureAwait(false);
            var updated = new List<InstalledMod>();
            foreach (var update in updates)
            {
                var records = await ReadAsync(instance, cancellationToken).ConfigureAwait(false);
                if (records.FirstOrDefault(record => record.Id == update.InstalledModId) is { } mod)
                {
                    updated.Add(await UpdateCoreAsync(instance, records, mod, progress, cancellationToken).ConfigureAwait(false));
                }
            }

            return new ModInstallResult(updated);
        }, cancellationToken);

    public Task SetEnabledAsync(Guid installedModId, bool enabled, CancellationToken cancellationToken = default) =>
        _gate.LockedAsync(async () =>
        {
            var (store, records, mod) = await FindAsync(installedModId, cancellationToken).ConfigureAwait(false);
            var enabledPath = Path.Combine(Path.GetDirectoryName(mod.FilePath)!, mod.FileName);
            var disabledPath = enabledPath + DisabledSuffix;
            var (from, to) = enabled ? (disabledPath, enabledPath) : (enabledPath, disabledPath);
            if (File.Exists(from))
            {
                File.Move(from, to, overwrite: true);
            }
            else if (!File.Exists(to))
            {
                throw new FileNotFoundException($"{mod.FileName} is missing from the mods folder.", enabledPath);
            }

            mod.IsEnabled = enabled;
            mod.FilePath = to;
            await store.WriteAsync(records, CancellationToken.None).ConfigureAwait(false);
        }, cancellationToken);

    public Task RemoveAsync(Guid installedModId, CancellationToken cancellationToken = default) =>
        _gate.LockedAsync(async () =>
        {
            var (store, records, mod) = await FindAsync(installedModId, cancellationToken).ConfigureAwait(false);
            DeleteFiles(mod, keepPath: null);
            records.Remove(mod);
            await store.WriteAsync(records, CancellationToken.None).ConfigureAwait(false);
        }, cancellationToken);

    public Task<ModInstallResult> InstallFromCurseForgeAsync(
        MinecraftInstance instance,
        string projectId,
        string projectTitle,
        IProgress<InstallProgress> progress,
        CancellationToken cancellationToken = default) =>
        _gate.LockedAsync(async () =>
        {
            if (!int.TryParse(projectId, NumberStyles.None, CultureInfo.InvariantCulture, out var modId))
            {
                throw new ArgumentException($"\"{projectId}\" is not a CurseForge project id.");
            }

            var records = await ReadAsync(instance, cancellationToken).ConfigureAwait(false);
            var plan = new List<PlannedMod>();
            await PlanCurseForgeAsync(instance, records, modId, true, plan, [], cancellationToken).ConfigureAwait(false);
            return new ModInstallResult(await InstallPlanAsync(instance, records, plan, progress, cancellationToken).ConfigureAwait(false));
        }, cancellationToken);

    public Task<ModInstallResult> InstallFromModrinthAsync(
        MinecraftInstance instance,
        string slug,
        IProgress<InstallProgress> progress,
        CancellationToken cancellationToken = default) =>
        _gate.LockedAsync(async () =>
        {
            var records = await ReadAsync(instance, cancellationToken).ConfigureAwait(false);
            var plan = new List<PlannedMod>();
            await PlanModrinthAsync(instance, records, slug, true, plan, [], cancellationToken).ConfigureAwait(false);
            return new ModInstallResult(await InstallPlanAsync(instance, records, plan, progress, cancellationToken).ConfigureAwait(false));
        }, cancellationToken);

    private async Task<IReadOnlyList<InstalledModUpdateSummary>> CheckCoreAsync(
        MinecraftInstance instance,
        CancellationToken cancellationToken)
    {
        var updates = new List<InstalledModUpdateSummary>();
        foreach (var mod in await ReadAsync(instance, cancellationToken).ConfigureAwait(false))
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(mod.ModrinthProjectId))
                {
                    var latest = await NewestModrinthAsync(instance, mod.ModrinthProjectId, cancellationToken).ConfigureAwait(false);
                    if (latest is not null && !SameText(latest.Id, mod.ModrinthVersionId))
                    {
                        updates.Add(new InstalledModUpdateSummary(mod.Id, mod.ModrinthVersionId, latest.Id, latest.VersionNumber));
                    }
                }
                else if (int.TryParse(mod.CurseForgeProjectId, CultureInfo.InvariantCulture, out var modId))
                {
                    var latest = await NewestCurseForgeAsync(instance, modId, cancellationToken).ConfigureAwait(false);
                    var latestId = latest?.Id.ToString(CultureInfo.InvariantCulture);
                    if (latest is not null && !SameText(latestId, mod.CurseForgeFileId))
                    {
                        updates.Add(new InstalledModUpdateSummary(mod.Id, mod.ModrinthVersionId, latestId!, latest.DisplayName));
                    }
                }
            }
            catch (Exception exception) when (exception is HttpRequestException or InvalidOperationException)
            {
                // One unreachable project does not hide the updates of the others.
                logger.LogWarning(exception, "Could not check {Mod} for updates.", mod.Name);
            }
        }

        return updates;
    }

    private async Task<InstalledMod> UpdateCoreAsync(
        MinecraftInstance instance,
        List<InstalledMod> records,
        InstalledMod mod,
        IProgress<InstallProgress> progress,
        CancellationToken cancellationToken)
    {
        var plan = new List<PlannedMod>();
        if (!string.IsNullOrWhiteSpace(mod.ModrinthProjectId))
        {
            var latest = await NewestModrinthAsync(instance, mod.ModrinthProjectId, cancellationToken).ConfigureAwait(false);
            if (latest is null || SameText(latest.Id, mod.ModrinthVersionId))
            {
                return mod;
            }

            await PlanModrinthAsync(instance, records, mod.ModrinthProjectId, true, plan, [], cancellationToken).ConfigureAwait(false);
        }
        else if (int.TryParse(mod.CurseForgeProjectId, CultureInfo.InvariantCulture, out var modId))
        {
            var latest = await NewestCurseForgeAsync(instance, modId, cancellationToken).ConfigureAwait(false);
            if (latest is null || SameText(latest.Id.ToString(CultureInfo.InvariantCulture), mod.CurseForgeFileId))
            {
                return mod;
            }

            await PlanCurseForgeAsync(instance, records, modId, true, plan, [], cancellationToken).ConfigureAwait(false);
        }
        else
        {
            throw new InvalidOperationException($"{mod.Name} is a local jar; it has no catalogue to update from.");
        }

        return (await InstallPlanAsync(instance, records, plan, progress, cancellationToken).ConfigureAwait(false))[0];
    }

    /// <summary>
    /// Adds the project's newest compatible version and, depth first, its required dependencies
    /// that are not installed yet. The root project is planned even when it is installed.
    /// </summary>
    private async Task PlanModrinthAsync(
        MinecraftInstance instance,
        List<InstalledMod> records,
        string idOrSlug,
        bool isRoot,
        List<PlannedMod> plan,
        HashSet<string> seen,
        CancellationToken cancellationToken)
    {
        var project = await modrinthClient.GetProjectAsync(idOrSlug, cancellationToken).ConfigureAwait(false);
        if (!seen.Add(project.ProjectId) || (!isRoot && records.Any(record => SameText(record.ModrinthProjectId, project.ProjectId))))
        {
            return;
        }

        var version = await NewestModrinthAsync(instance, project.ProjectId, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException(
                $"{project.Title} has no version for Minecraft {instance.MinecraftVersion} with {instance.LoaderType}.");
        var file = version.PrimaryFile!;
        plan.Add(new PlannedMod(file.Url, file.Sha1, new InstalledMod
        {
            Name = project.Title,
            VersionNumber = version.VersionNumber,
            FileName = ContentDownloads.SafeFileName(file.FileName),
            ModrinthProjectId = project.ProjectId,
            ModrinthVersionId = version.Id
        }));
        foreach (var dependency in version.Dependencies.Where(dependency => SameText(dependency.DependencyType, "required")))
        {
            var dependencyId = dependency.ProjectId;
            if (string.IsNullOrWhiteSpace(dependencyId) && !string.IsNullOrWhiteSpace(dependency.VersionId))
            {
                dependencyId = (await modrinthClient.GetVersionAsync(dependency.VersionId, cancellationToken).ConfigureAwait(false)).ProjectId;
            }

            if (!string.IsNullOrWhiteSpace(dependencyId))
            {
                await PlanModrinthAsync(instance, records, dependencyId, false, plan, seen, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    private async Task PlanCurseForgeAsync(
        MinecraftInstance instance,
        List<InstalledMod> records,
        int modId,
        bool isRoot,
        List<PlannedMod> plan,
        HashSet<int> seen,
        CancellationToken cancellationToken)
    {
        var projectId = modId.ToString(CultureInfo.InvariantCulture);
        if (!seen.Add(modId) || (!isRoot && records.Any(record => record.CurseForgeProjectId == projectId)))
        {
            return;
        }

        var project = await curseForgeClient.GetProjectAsync(modId, cancellationToken).ConfigureAwait(false);
        var file = await NewestCurseForgeAsync(instance, modId, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException(
                $"{project.Title} has no file for Minecraft {instance.MinecraftVersion} with {instance.LoaderType}.");
        var url = file.DownloadUrl
            ?? throw new InvalidOperationException($"The author of {project.Title} does not allow downloads from other apps.");
        plan.Add(new PlannedMod(url, file.Sha1, new InstalledMod
        {
            Name = project.Title,
            VersionNumber = file.DisplayName,
            FileName = ContentDownloads.SafeFileName(file.FileName),
            CurseForgeProjectId = projectId,
            CurseForgeFileId = file.Id.ToString(CultureInfo.InvariantCulture),
            WebsiteUrl = project.WebsiteUrl
        }));
        foreach (var dependency in file.Dependencies.Where(dependency => dependency.RelationType == 3))
        {
            await PlanCurseForgeAsync(instance, records, dependency.ModId, false, plan, seen, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task<List<InstalledMod>> InstallPlanAsync(
        MinecraftInstance instance,
        List<InstalledMod> records,
        List<PlannedMod> plan,
        IProgress<InstallProgress> progress,
        CancellationToken cancellationToken)
    {
        var installed = new List<InstalledMod>();
        for (var step = 0; step < plan.Count; step++)
        {
            var (url, sha1, mod) = plan[step];
            var destination = Path.Combine(ModsDirectory(instance), mod.FileName);
            await ContentDownloads.DownloadAsync(downloadQueue, url, destination, sha1, progress, step, plan.Count, cancellationToken).ConfigureAwait(false);
            var previous = records.FirstOrDefault(record =>
                (mod.ModrinthProjectId is not null && SameText(record.ModrinthProjectId, mod.ModrinthProjectId))
                || (mod.CurseForgeProjectId is not null && record.CurseForgeProjectId == mod.CurseForgeProjectId));
            Place(records, previous, mod, destination);
            // Written after every file, so a later failure leaves no unrecorded jar behind.
            await WriteAsync(instance, records).ConfigureAwait(false);
            installed.Add(mod);
        }

        progress.Report(new InstallProgress("Installed", null, plan.Count, plan.Count, 100));
        return installed;
    }

    /// <summary>
    /// Puts the new record in place of the previous one (keeping its id and enabled state) and of
    /// any record of the same file name; the previous file goes unless the new one replaced it.
    /// </summary>
    private static void Place(List<InstalledMod> records, InstalledMod? previous, InstalledMod mod, string destination)
    {
        if (previous is not null)
        {
            mod.Id = previous.Id;
            mod.IsEnabled = previous.IsEnabled;
            DeleteFiles(previous, keepPath: destination);
            records.Remove(previous);
        }

        records.RemoveAll(record => SameText(record.FileName, mod.FileName));
        mod.FilePath = mod.IsEnabled ? destination : destination + DisabledSuffix;
        if (!mod.IsEnabled)
        {
            File.Move(destination, mod.FilePath, overwrite: true);
        }

        records.Add(mod);
    }

    private static void DeleteFiles(InstalledMod mod, string? keepPath)
    {
        var enabledPath = Path.Combine(Path.GetDirectoryName(mod.FilePath)!, mod.FileName);
        foreach (var path in new[] { enabledPath, enabledPath + DisabledSuffix })
        {
            if (!SameText(path, keepPath) && File.Exists(path))
            {
                File.Delete(path);
            }
        }
    }

    private async Task<ModrinthProjectVersion?> NewestModrinthAsync(
        MinecraftInstance instance,
        string projectId,
        CancellationToken cancellationToken)
    {
        var loader = RequireLoader(instance);
        var versions = await modrinthClient.GetProjectVersionsAsync(projectId, instance.MinecraftVersion, loader, cancellationToken).ConfigureAwait(false);
        return ContentDownloads.NewestCompatible(versions, instance.MinecraftVersion, loader);
    }

    private async Task<CurseForgeFile?> NewestCurseForgeAsync(
        MinecraftInstance instance,
        int modId,
        CancellationToken cancellationToken)
    {
        RequireLoader(instance);
        var files = await curseForgeClient.GetFilesAsync(modId, instance.MinecraftVersion, instance.LoaderType, cancellationToken).ConfigureAwait(false);
        return ContentDownloads.NewestCompatible(files, instance.MinecraftVersion);
    }

    private static string RequireLoader(MinecraftInstance instance) =>
        instance.LoaderType == LoaderType.Vanilla
            ? throw new InvalidOperationException("Mods need a Fabric, Forge, NeoForge or Quilt instance.")
            : instance.LoaderType.ToString().ToLowerInvariant();

    /// <summary>
    /// Name and version from fabric.mod.json or (neo)forge mods.toml; null when the jar has none.
    /// </summary>
    private static (string? Name, string? Version) ReadJarMetadata(string jarPath)
    {
        ZipArchive archive;
        try
        {
            archive = ZipFile.OpenRead(jarPath);
        }
        catch (InvalidDataException)
        {
            throw new InvalidDataException($"{Path.GetFileName(jarPath)} is not a valid jar file.");
        }

        using (archive)
        {
            if (archive.GetEntry("fabric.mod.json") is { } fabric)
            {
                using var stream = fabric.Open();
                using var document = JsonDocument.Parse(stream, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
                return (Text(document.RootElement, "name"), Text(document.RootElement, "version"));
            }

            var toml = archive.GetEntry("META-INF/mods.toml") ?? archive.GetEntry("META-INF/neoforge.mods.toml");
            if (toml is not null)
            {
                using var reader = new StreamReader(toml.Open());
                var text = reader.ReadToEnd();
                var modsSection = text.IndexOf("[[mods]]", StringComparison.Ordinal) is var start and >= 0 ? text[start..] : text;
                return (TomlValue(modsSection, "displayName"), TomlValue(modsSection, "version"));
            }
        }

        return (null, null);
    }

    private static string? Text(JsonElement root, string name) =>
        root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? Usable(value.GetString())
            : null;

    private static string? TomlValue(string text, string key) =>
        Regex.Match(text, "^\\s*" + key + "\\s*=\\s*[\"']([^\"']*)[\"']", RegexOptions.Multiline) is { Success: true } match
            ? Usable(match.Groups[1].Value)
            : null;

    // Build placeholders such as "${file.jarVersion}" carry no value.
    private static string? Usable(string? value) =>
        string.IsNullOrWhiteSpace(value) || value.Contains("${", StringComparison.Ordinal) ? null : value.Trim();

    private async Task<(JsonFileStore<List<InstalledMod>> Store, List<InstalledMod> Records, InstalledMod Mod)> FindAsync(
        Guid installedModId,
        CancellationToken cancellationToken)
    {
        var instancesDirectory = appDataService.Paths.InstancesDirectory;
        var files = Directory.Exists(instancesDirectory)
            ? Directory.EnumerateDirectories(instancesDirectory).Select(folder => Path.Combine(folder, RecordsFileName)).Where(File.Exists)
            : [];
        foreach (var file in files)
        {
            var store = new JsonFileStore<List<InstalledMod>>(file);
            var records = await store.ReadAsync(cancellationToken).ConfigureAwait(false) ?? [];
            if (records.FirstOrDefault(record => record.Id == installedModId) is { } mod)
            {
                return (store, records, mod);
            }
        }

        throw new InvalidOperationException("The mod is no longer installed.");
    }

    private static JsonFileStore<List<InstalledMod>> Store(MinecraftInstance instance) =>
        new(Path.Combine(Path.GetDirectoryName(instance.GameDirectory)!, RecordsFileName));

    private static async Task<List<InstalledMod>> ReadAsync(
        MinecraftInstance instance,
        CancellationToken cancellationToken) =>
        await Store(instance).ReadAsync(cancellationToken).ConfigureAwait(false) ?? [];

    private static Task WriteAsync(MinecraftInstance instance, List<InstalledMod> records) =>
        Store(instance).WriteAsync(records, CancellationToken.None);

    private static string ModsDirectory(MinecraftInstance instance) => Path.Combine(instance.GameDirectory, "mods");

    private sealed record PlannedMod(string Url, string? Sha1, InstalledMod Mod);
}
