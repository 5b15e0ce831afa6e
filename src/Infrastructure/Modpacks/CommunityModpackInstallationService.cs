/*
 * Installs community modpacks from Modrinth and CurseForge as new instances and changes the pack
 * version of existing ones. A new install picks the first usable version or file, turns it into a
 * PendingEntry, creates and selects an instance, and records the entry in a JSON list before
 * anything else can fail. CompleteAsync then downloads the pack file into a shared cache, aligns
 * the instance's Minecraft version and loader with the pack, imports it and removes the entry.
 * Resume and discard work from that list. A version change downloads first, then backs up the
 * worlds and takes a restore point, and restores from it if the import fails.
 */
using System.Globalization;
using System.Security.Cryptography;
using NovaLauncher.Application.Interfaces;
using NovaLauncher.Application.Models;
using NovaLauncher.Domain.Entities;
using NovaLauncher.Domain.Enums;
using NovaLauncher.Infrastructure.Downloads;
using NovaLauncher.Infrastructure.Files;

namespace NovaLauncher.Infrastructure.Modpacks;

/// <summary>
/// Installs Modrinth and CurseForge modpacks into new instances. The pack file is kept in
/// {SharedDirectory}/modpack-cache; an install that fails or is cancelled after its instance was
/// made stays in {ConfigDirectory}/pending-modpacks.json until it is continued or discarded.
/// </summary>
public sealed class CommunityModpackInstallationService(
    IAppDataService appDataService,
    IInstanceWorkflowService instanceWorkflowService,
    IInstanceBackupService backupService,
    ModpackService modpackService,
    DownloadQueueService downloadQueue,
    IModrinthClient modrinthClient,
    ICurseForgeClient curseForgeClient) : ICommunityModpackInstallationService
{
    /// <summary>
    /// JSON store of unfinished installs. It is read through ReadPendingAsync and changed only
    /// through ChangePendingAsync.
    /// </summary>
    private readonly JsonFileStore<List<PendingEntry>> _pending = new(Path.Combine(appDataService.Paths.ConfigDirectory, "pending-modpacks.json"));
    /// <summary>
    /// Lets one read, change and write of the pending list run at a time within this service
    /// object.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Shared by all instances; files are named by GetCachePath, so the same pack version is
    /// downloaded once.
    /// </summary>
    private string CacheDirectory => Path.Combine(appDataService.Paths.SharedDirectory, "modpack-cache");

    public async Task<CommunityModpackInstallResult> InstallFromModrinthAsync(
        string slug,
        IProgress<InstallProgress> progress,
        CancellationToken cancellationToken = default)
    {
        var project = await modrinthClient.GetProjectAsync(slug, cancellationToken).ConfigureAwait(false);
        var versions = await modrinthClient.GetProjectVersionsAsync(project.ProjectId, cancellationToken).ConfigureAwait(false);
        // The first version, in the order the client returns them, whose primary file is a
        // .mrpack.
        var version = versions.FirstOrDefault(IsPackVersion)
            ?? throw new InvalidOperationException($"{project.Title} has no downloadable modpack version.");
        var entry = ToPendingEntry(version);
        entry.Name = project.Title;
        entry.ProjectId = project.ProjectId;
        // The first loader name that parses to something other than Vanilla. If there is none,
        // FirstOrDefault yields the enum's default value.
        var loader = version.Loaders.Select(ParseLoader).FirstOrDefault(type => type != LoaderType.Vanilla);
        // The first listed game version only seeds the new instance; MatchInstanceAsync later
        // applies what the pack file itself asks for.
        return await InstallNewAsync(entry, version.GameVersions.FirstOrDefault(), loader, progress, cancellationToken).ConfigureAwait(false);
    }

    public async Task<CommunityModpackInstallResult> InstallFromCurseForgeAsync(
        string projectId,
        string projectTitle,
        IProgress<InstallProgress> progress,
        CancellationToken cancellationToken = default)
    {
        // ParseCurseForgeId accepts only a plain run of digits and throws ArgumentException
        // otherwise.
        var files = await curseForgeClient.GetFilesAsync(ParseCurseForgeId(projectId), cancellationToken: cancellationToken).ConfigureAwait(false);
        // Files with no download URL are skipped, and if none is left the install stops before any
        // instance is created.
        var file = files.FirstOrDefault(candidate => !string.IsNullOrWhiteSpace(candidate.DownloadUrl))
            ?? throw new InvalidOperationException($"{projectTitle} has no file that can be downloaded outside CurseForge.");
        var entry = ToPendingEntry(file);
        entry.Name = projectTitle;
        entry.ProjectId = projectId;
        var loader = file.GameVersions.Select(ParseLoader).FirstOrDefault(type => type != LoaderType.Vanilla);
        // The version is the first entry that starts with a digit. Entries that start with a
        // letter are tried as loader names by ParseLoader.
        var minecraftVersion = file.GameVersions.FirstOrDefault(name => name.Length > 0 && char.IsDigit(name[0]));
        return await InstallNewAsync(entry, minecraftVersion, loader, progress, cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<ModpackVersionOption>> GetAvailableVersionsAsync(
        Guid modpackId,
        CancellationToken cancellationToken = default)
    {
        // When a pack has both ids, the Modrinth one is used. Versions are asked for the
        // instance's current Minecraft version only.
        var (modpack, instance) = await modpackService.GetAsync(modpackId, cancellationToken).ConfigureAwait(false);
        if (!string.IsNullOrWhiteSpace(modpack.ModrinthProjectId))
        {
            var versions = await modrinthClient.GetProjectVersionsAsync(modpack.ModrinthProjectId, instance.MinecraftVersion, null, cancellationToken).ConfigureAwait(false);
            return versions
                .Where(IsPackVersion)
                .Select(version => new ModpackVersionOption(version.Id, version.VersionNumber, version.Changelog, version.Id == modpack.SourceVersionId))
                .ToList();
        }

        if (!string.IsNullOrWhiteSpace(modpack.CurseForgeProjectId))
        {
            var files = await curseForgeClient.GetFilesAsync(ParseCurseForgeId(modpack.CurseForgeProjectId), instance.MinecraftVersion, null, cancellationToken).ConfigureAwait(false);
            return files
                .Where(file => !string.IsNullOrWhiteSpace(file.DownloadUrl))
                .Select(file =>
                {
                    // Formatted the same invariant way as SourceVersionId in ToPendingEntry, so
                    // the string comparison with the stored id works.
                    var id = file.Id.ToString(CultureInfo.InvariantCulture);
                    return new ModpackVersionOption(id, file.DisplayName, string.Empty, id == modpack.SourceVersionId);
                })
                .ToList();
        }

        throw new InvalidOperationException($"{modpack.Name} was imported from a file and has no online source.");
    }

    /// <summary>
    /// Replaces the pack's files with another version. The worlds are backed up and a restore point
    /// of the current files is made first; a failed or cancelled change is put back from it, a
    /// successful one deletes it and names the world backup as its restore point.
    /// </summary>
    public async Task<ModpackVersionApplyResult> ApplyVersionAsync(
        Guid modpackId,
        string sourceVersionId,
        IProgress<InstallProgress> progress,
        CancellationToken cancellationToken = default)
    {
        var (modpack, instance) = await modpackService.GetAsync(modpackId, cancellationToken).ConfigureAwait(false);
        // A pinned pack cannot change version until SetVersionPinnedAsync unpins it.
        if (modpack.IsVersionPinned)
        {
            throw new InvalidOperationException($"{modpack.Name} is pinned to {modpack.Version}. Unpin it to change the version.");
        }

        // The ids are compared ordinally, so choosing the installed version again is refused
        // before any download.
        if (string.Equals(modpack.SourceVersionId, sourceVersionId, StringComparison.Ordinal))
        {
            throw new InvalidOperationException($"{modpack.Name} {modpack.Version} is already installed.");
        }

        // True whenever there is no Modrinth id, so Modrinth wins when both ids are set, as in
        // GetAvailableVersionsAsync.
        var curseForge = string.IsNullOrWhiteSpace(modpack.ModrinthProjectId);
        PendingEntry target;
        if (!curseForge)
        {
            target = ToPendingEntry(await modrinthClient.GetVersionAsync(sourceVersionId, cancellationToken).ConfigureAwait(false));
        }
        else if (!string.IsNullOrWhiteSpace(modpack.CurseForgeProjectId))
        {
            target = ToPendingEntry(await curseForgeClient.GetFileAsync(ParseCurseForgeId(modpack.CurseForgeProjectId), ParseCurseForgeId(sourceVersionId), cancellationToken).ConfigureAwait(false));
        }
        else
        {
            throw new InvalidOperationException($"{modpack.Name} was imported from a file and has no online source.");
        }

        // Downloaded before the instance is touched, so a failed download leaves the installed
        // pack as it was.
        var packPath = await DownloadPackAsync(target, progress, cancellationToken).ConfigureAwait(false);
        // The backup may be null, and the result then carries an empty backup path.
        var backup = await backupService.CreateWorldBackupAsync(instance, "before modpack version change", cancellationToken).ConfigureAwait(false);
        // Taken before the rollback below, because it is the only copy of the current files if the
        // new import fails.
        var restorePoint = await modpackService.CreateRestorePointAsync(modpackId, cancellationToken).ConfigureAwait(false);
        ModpackImportResult result;
        try
        {
            // Removes the current version's imported files, so the new version is imported into a
            // clean instance.
            await modpackService.RollbackImportAsync(modpackId, cancellationToken).ConfigureAwait(false);
            // Keeps the pack's id and creation time, and records the replaced version as the
            // previous one.
            var source = new Modpack
            {
                Id = modpack.Id,
                ModrinthProjectId = modpack.ModrinthProjectId,
                CurseForgeProjectId = modpack.CurseForgeProjectId,
                SourceVersionId = sourceVersionId,
                PreviousSourceVersionId = modpack.SourceVersionId,
                LastUpdatedAt = DateTimeOffset.UtcNow,
                CreatedAt = modpack.CreatedAt
            };
            result = await modpackService.ImportAsync(packPath, instance, curseForge, source, newInstance: false, progress, cancellationToken).ConfigureAwait(false);
            // Runs without the caller's token so it is not cancelled after the import is already
            // done; an exception here still restores the files below.
            await MatchInstanceAsync(instance, packPath, curseForge, CancellationToken.None).ConfigureAwait(false);
        }
        catch
        {
            // Restored without the caller's token, so a cancellation cannot interrupt the
            // rollback.
            await modpackService.RestoreAsync(restorePoint, CancellationToken.None).ConfigureAwait(false);
            throw;
        }

        // Only reached after success; after a failure the restore point is not deleted here.
        FileSystemHelpers.DeleteDirectory(restorePoint);
        // Old version, new version and the path of the world backup.
        return new ModpackVersionApplyResult(modpack.Version, result.Modpack.Version, backup?.FilePath ?? string.Empty);
    }

    public Task SetVersionPinnedAsync(Guid modpackId, bool isPinned, CancellationToken cancellationToken = default) =>
        modpackService.ChangeAsync(modpackId, modpack => modpack.IsVersionPinned = isPinned, cancellationToken);

    public async Task<bool> HasPendingInstallAsync(Guid instanceId, CancellationToken cancellationToken = default) =>
        (await ReadPendingAsync(cancellationToken).ConfigureAwait(false)).Any(entry => entry.InstanceId == instanceId);

    public async Task<IReadOnlyList<PendingModpackInstall>> GetPendingInstallsAsync(
        CancellationToken cancellationToken = default)
    {
        var result = new List<PendingModpackInstall>();
        foreach (var entry in await ReadPendingAsync(cancellationToken).ConfigureAwait(false))
        {
            // A missing cache file is reported with size 0.
            var cached = new FileInfo(GetCachePath(entry));
            // Looks up the entry's instance and its saves folder again for every entry.
            var canDiscard = await CanDiscardAsync(entry, cancellationToken).ConfigureAwait(false);
            result.Add(new PendingModpackInstall(
                entry.Id,
                entry.Name,
                entry.Source,
                entry.ProjectId,
                entry.Version,
                cached.Exists ? cached.Length : 0,
                canDiscard,
                IsLegacyInstance: false));
        }

        return result;
    }

    public async Task<CommunityModpackInstallResult> ResumePendingInstallAsync(
        Guid pendingInstallId,
        IProgress<InstallProgress> progress,
        CancellationToken cancellationToken = default)
    {
        var entry = await FindPendingAsync(pendingInstallId, cancellationToken).ConfigureAwait(false);
        // Without its instance the entry cannot be resumed; the message points the user to
        // discarding it.
        var instance = await instanceWorkflowService.GetByIdAsync(entry.InstanceId, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException($"The unfinished instance of {entry.Name} no longer exists. Delete the unfinished install and install the modpack again.");
        // Selected first, so the instance being finished is also the selected one.
        await instanceWorkflowService.SelectAsync(instance.Id, cancellationToken).ConfigureAwait(false);
        return await CompleteAsync(entry, instance, progress, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Removes the entry and its half-made instance; the shared pack download is kept.
    /// </summary>
    public async Task DiscardPendingInstallAsync(Guid pendingInstallId, CancellationToken cancellationToken = default)
    {
        var entry = await FindPendingAsync(pendingInstallId, cancellationToken).ConfigureAwait(false);
        // Refused when the instance already has world folders; see CanDiscardAsync.
        if (!await CanDiscardAsync(entry, cancellationToken).ConfigureAwait(false))
        {
            throw new InvalidOperationException($"The unfinished install of {entry.Name} cannot be deleted because its instance holds worlds. Continue the installation instead.");
        }

        // The instance configuration is deleted first; if that throws, the entry stays listed and
        // can be tried again.
        await instanceWorkflowService.DeleteConfigurationAsync(entry.InstanceId, cancellationToken).ConfigureAwait(false);
        await ChangePendingAsync(entries => entries.RemoveAll(item => item.Id == entry.Id)).ConfigureAwait(false);
    }

    private async Task<CommunityModpackInstallResult> InstallNewAsync(
        PendingEntry entry,
        string? minecraftVersion,
        LoaderType loader,
        IProgress<InstallProgress> progress,
        CancellationToken cancellationToken)
    {
        // A single step reported as 0 of 1.
        progress.Report(new InstallProgress("Creating instance", entry.Name, 0, 1));
        var instance = await instanceWorkflowService.CreateAsync(
                new InstanceCreateRequest(entry.Name, minecraftVersion ?? string.Empty, loader, null, string.Empty),
                cancellationToken)
            .ConfigureAwait(false);
        // From here on the instance exists, so it is listed as unfinished until the import is done.
        entry.InstanceId = instance.Id;
        // Saved with the new instance id before the download and import, so any later failure or
        // cancellation leaves an entry that can be resumed or discarded.
        await ChangePendingAsync(entries => entries.Add(entry)).ConfigureAwait(false);
        // Not cancellable, since the instance and its entry already exist.
        await instanceWorkflowService.SelectAsync(instance.Id, CancellationToken.None).ConfigureAwait(false);
        return await CompleteAsync(entry, instance, progress, cancellationToken).ConfigureAwait(false);
    }

    private async Task<CommunityModpackInstallResult> CompleteAsync(
        PendingEntry entry,
        MinecraftInstance instance,
        IProgress<InstallProgress> progress,
        CancellationToken cancellationToken)
    {
        // The entry's source decides how the pack file is read and imported.
        var curseForge = entry.Source == CommunityProjectSource.CurseForge;
        var packPath = await DownloadPackAsync(entry, progress, cancellationToken).ConfigureAwait(false);
        // The instance gets the pack's Minecraft version and loader before the import.
        instance = await MatchInstanceAsync(instance, packPath, curseForge, cancellationToken).ConfigureAwait(false);
        // Only the id belonging to the entry's source is set; the other stays empty.
        var source = new Modpack
        {
            ModrinthProjectId = curseForge ? string.Empty : entry.ProjectId,
            CurseForgeProjectId = curseForge ? entry.ProjectId : string.Empty,
            SourceVersionId = entry.SourceVersionId
        };
        // The entry is removed only after the import returns, so a failed or cancelled import
        // leaves it in the list.
        await modpackService.ImportAsync(packPath, instance, curseForge, source, newInstance: true, progress, cancellationToken).ConfigureAwait(false);
        await ChangePendingAsync(entries => entries.RemoveAll(item => item.Id == entry.Id)).ConfigureAwait(false);
        // Vanilla, or a loader without a version, shows the type name alone; otherwise the type
        // name is followed by the loader version.
        var loader = instance.LoaderType == LoaderType.Vanilla || string.IsNullOrWhiteSpace(instance.LoaderVersion)
            ? instance.LoaderType.ToString()
            : $"{instance.LoaderType} {instance.LoaderVersion}";
        return new CommunityModpackInstallResult(instance.Id, instance.Name, instance.MinecraftVersion, loader);
    }

    /// <summary>
    /// Gives the instance the Minecraft version and loader the pack file asks for.
    /// </summary>
    private async Task<MinecraftInstance> MatchInstanceAsync(
        MinecraftInstance instance,
        string packPath,
        bool curseForge,
        CancellationToken cancellationToken)
    {
        // The requirements come from the downloaded pack file. A blank Minecraft version keeps the
        // instance's current one.
        var (minecraftVersion, loader, loaderVersion) = ModpackService.ReadRequirements(packPath, curseForge);
        minecraftVersion = string.IsNullOrWhiteSpace(minecraftVersion) ? instance.MinecraftVersion : minecraftVersion;
        // When nothing differs, no update is made and the same instance object is returned.
        if (minecraftVersion == instance.MinecraftVersion && loader == instance.LoaderType && loaderVersion == instance.LoaderVersion)
        {
            return instance;
        }

        // The name, description and Java runtime are kept; only the version, loader and loader
        // version change.
        return await instanceWorkflowService.UpdateAsync(
                instance.Id,
                new InstanceUpdateRequest(instance.Name, minecraftVersion, loader, loaderVersion, instance.Description, instance.JavaRuntimeId),
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Downloads the pack file into the shared cache unless a whole copy is already there.
    /// </summary>
    private async Task<string> DownloadPackAsync(
        PendingEntry entry,
        IProgress<InstallProgress> progress,
        CancellationToken cancellationToken)
    {
        // A cached file is reused when no hash is known, or when its SHA-1 matches. Without a hash
        // any file at that path is reused as it is.
        var path = GetCachePath(entry);
        if (File.Exists(path) && (string.IsNullOrWhiteSpace(entry.Sha1) || await HashMatchesAsync(path, entry.Sha1, cancellationToken).ConfigureAwait(false)))
        {
            return path;
        }

        progress.Report(new InstallProgress("Downloading modpack", entry.FileName, 0, 1));
        // The expected SHA-1, which may be null, is handed on to the download queue.
        await downloadQueue.DownloadAsync(entry.Url, path, entry.Sha1, null, cancellationToken).ConfigureAwait(false);
        return path;
    }

    private static async Task<bool> HashMatchesAsync(string path, string sha1, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(path);
        // The hex digest is compared without regard to case, so upper-case hashes also match.
        var actual = Convert.ToHexStringLower(await SHA1.HashDataAsync(stream, cancellationToken).ConfigureAwait(false));
        return actual.Equals(sha1, StringComparison.OrdinalIgnoreCase);
    }

    private string GetCachePath(PendingEntry entry) =>
        Path.Combine(CacheDirectory, $"{entry.Source}-{entry.SourceVersionId}-{Path.GetFileName(entry.FileName)}".ToLowerInvariant());

    /// <summary>
    /// An unfinished install whose instance already holds worlds is not deleted, to keep the player's data.
    /// </summary>
    private async Task<bool> CanDiscardAsync(PendingEntry entry, CancellationToken cancellationToken)
    {
        // Discarding is allowed when the instance is gone, when it has no saves folder, or when
        // that folder has no subfolders.
        var instance = await instanceWorkflowService.GetByIdAsync(entry.InstanceId, cancellationToken).ConfigureAwait(false);
        var saves = instance is null ? null : Path.Combine(instance.GameDirectory, "saves");
        return saves is null || !Directory.Exists(saves) || !Directory.EnumerateDirectories(saves).Any();
    }

    /// <summary>
    /// Throws when another call has already removed the entry.
    /// </summary>
    private async Task<PendingEntry> FindPendingAsync(Guid id, CancellationToken cancellationToken) =>
        (await ReadPendingAsync(cancellationToken).ConfigureAwait(false)).FirstOrDefault(entry => entry.Id == id)
        ?? throw new InvalidOperationException("The unfinished installation is no longer listed.");

    /// <summary>
    /// A missing or empty store reads as an empty list.
    /// </summary>
    private async Task<List<PendingEntry>> ReadPendingAsync(CancellationToken cancellationToken) =>
        await _pending.ReadAsync(cancellationToken).ConfigureAwait(false) ?? [];

    // The list has to match the instances on disk, so a change is not cancelled halfway.
    private async Task ChangePendingAsync(Action<List<PendingEntry>> change)
    {
        // Neither the wait nor the read and write take a token, so a change, once started, is
        // written in full.
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var entries = await ReadPendingAsync(CancellationToken.None).ConfigureAwait(false);
            change(entries);
            await _pending.WriteAsync(entries, CancellationToken.None).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// False when there is no primary file.
    /// </summary>
    private static bool IsPackVersion(ModrinthProjectVersion version) =>
        version.PrimaryFile?.FileName.EndsWith(".mrpack", StringComparison.OrdinalIgnoreCase) == true;

    private static PendingEntry ToPendingEntry(ModrinthProjectVersion version)
    {
        // A version without a primary file cannot be installed and throws here.
        var file = version.PrimaryFile ?? throw new InvalidOperationException($"{version.Name} has no file to download.");
        return new PendingEntry
        {
            Source = CommunityProjectSource.Modrinth,
            ProjectId = version.ProjectId,
            Version = version.VersionNumber,
            SourceVersionId = version.Id,
            Url = file.Url,
            FileName = file.FileName,
            Sha1 = file.Sha1
        };
    }

    /// <summary>
    /// A file without a download URL throws while the entry is built.
    /// </summary>
    private static PendingEntry ToPendingEntry(CurseForgeFile file) => new()
    {
        Source = CommunityProjectSource.CurseForge,
        ProjectId = file.ModId.ToString(CultureInfo.InvariantCulture),
        Version = file.DisplayName,
        SourceVersionId = file.Id.ToString(CultureInfo.InvariantCulture),
        Url = file.DownloadUrl ?? throw new InvalidOperationException($"{file.DisplayName} can only be downloaded on the CurseForge website."),
        FileName = file.FileName,
        Sha1 = file.Sha1
    };

    // Game-version lists mix loader names with version numbers; a number is never a loader.
    private static LoaderType ParseLoader(string name) =>
        name.Length > 0 && char.IsLetter(name[0]) && Enum.TryParse<LoaderType>(name, ignoreCase: true, out var loader) ? loader : LoaderType.Vanilla;

    /// <summary>
    /// NumberStyles.None accepts digits only, so "-1", " 12" and values too large for an int all
    /// throw ArgumentException.
    /// </summary>
    private static int ParseCurseForgeId(string id) =>
        int.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out var value)
            ? value
            : throw new ArgumentException($"'{id}' is not a CurseForge id.");

    /// <summary>
    /// One unfinished install as stored in the pending JSON file. Each new entry gets a fresh Id,
    /// and InstanceId is set once the instance has been created.
    /// </summary>
    private sealed class PendingEntry
    {
        public Guid Id { get; set; } = Guid.NewGuid();

        public Guid InstanceId { get; set; }

        public string Name { get; set; } = string.Empty;

        public CommunityProjectSource Source { get; set; }

        public string ProjectId { get; set; } = string.Empty;

        public string Version { get; set; } = string.Empty;

        public string SourceVersionId { get; set; } = string.Empty;

        public string Url { get; set; } = string.Empty;

        public string FileName { get; set; } = string.Empty;

        /// <summary>
        /// Null when the source gives no hash; the cache check and the download then run without
        /// hashing.
        /// </summary>
        public string? Sha1 { get; set; }
    }
}
