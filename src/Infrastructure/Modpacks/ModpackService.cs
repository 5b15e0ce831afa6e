/*
 * Imports Modrinth .mrpack and CurseForge zip modpacks into a Minecraft instance's game directory.
 * Listed files are fetched through the download queue and archive override entries are extracted,
 * while an ImportSession sorts every written path into created or replaced, backing up each
 * replaced file first. When the files are in place, the record with those two lists is stored in
 * the instance's records file; if any step fails, the lists are used to undo the files. Rollback,
 * restore points and restore all work from the same lists and per-pack backup folder. Export does
 * the reverse: mods whose hash matches a Modrinth version file are linked, and everything else is
 * packed as overrides. Every write of the records file happens while holding one shared semaphore.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using NovaLauncher.Application.Interfaces;
using NovaLauncher.Application.Models;
using NovaLauncher.Domain.Entities;
using NovaLauncher.Domain.Enums;
using NovaLauncher.Infrastructure.Downloads;
using NovaLauncher.Infrastructure.Files;

namespace NovaLauncher.Infrastructure.Modpacks;

/// <summary>
/// Keeps the modpacks imported into an instance in {instance folder}/modpacks.json. Before an
/// import overwrites a game file, the file is copied to {instance folder}/modpack-backups/{id:N};
/// the files it created are listed too, so a rollback puts the instance back as it was.
/// </summary>
public sealed class ModpackService(
    IAppDataService appDataService,
    IInstanceWorkflowService instanceWorkflowService,
    DownloadQueueService downloadQueue,
    IModrinthClient modrinthClient,
    ICurseForgeClient curseForgeClient) : IModpackService
{
    private const string RecordsFileName = "modpacks.json";
    private const string ModrinthIndexName = "modrinth.index.json";
    private const string CurseForgeManifestName = "manifest.json";
    /// <summary>
    /// Only these game folders go into an export; saves, options and everything else in the game
    /// directory are left out.
    /// </summary>
    private static readonly string[] ExportFolders = ["mods", "config", "resourcepacks", "shaderpacks"];
    /// <summary>
    /// Order matters: ReadRequirements returns the first key the index lists, and export uses the
    /// first key whose loader type matches the instance.
    /// </summary>
    private static readonly (string Key, LoaderType LoaderType)[] LoaderKeys =
    [
        ("fabric-loader", LoaderType.Fabric),
        ("quilt-loader", LoaderType.Quilt),
        ("neoforge", LoaderType.NeoForge),
        ("forge", LoaderType.Forge)
    ];
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading, so the private
    /// records map to keys such as formatVersion and versionId. Skipping nulls keeps an unset env
    /// out of exported file entries.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Serializes read-modify-write cycles on the records files. SemaphoreSlim is not reentrant, so
    /// code running under the gate must not call another gated method on this service, or it waits
    /// forever.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Reads the records without taking the gate; an unknown instance id yields an empty list
    /// rather than an error.
    /// </summary>
    public async Task<IReadOnlyList<Modpack>> GetImportedModpacksAsync(
        Guid instanceId,
        CancellationToken cancellationToken = default)
    {
        var instance = await instanceWorkflowService.GetByIdAsync(instanceId, cancellationToken).ConfigureAwait(false);
        if (instance is null)
        {
            return [];
        }

        // The records live beside the game directory, in its parent folder, not inside it.
        var entries = await ReadEntriesAsync(GetInstanceFolder(instance), cancellationToken).ConfigureAwait(false);
        return entries.Select(entry => entry.Modpack).OrderBy(modpack => modpack.CreatedAt).ToList();
    }

    /// <summary>
    /// Without a source record the import gets a fresh id and no online project or version ids.
    /// </summary>
    public Task<ModpackImportResult> ImportMrpackAsync(
        string filePath,
        MinecraftInstance instance,
        IProgress<InstallProgress> progress,
        CancellationToken cancellationToken = default) =>
        ImportAsync(filePath, instance, curseForge: false, null, newInstance: false, progress, cancellationToken);

    public Task<ModpackImportResult> ImportCurseForgeZipAsync(
        string filePath,
        MinecraftInstance instance,
        IProgress<InstallProgress> progress,
        CancellationToken cancellationToken = default) =>
        ImportAsync(filePath, instance, curseForge: true, null, newInstance: false, progress, cancellationToken);

    /// <summary>
    /// Imports a pack file. <paramref name="source" /> carries what the file itself does not know:
    /// the record id to keep, the online project and version ids and the dates. With
    /// <paramref name="newInstance" /> the instance was made for the pack, so game files already there
    /// were left by an interrupted run of the same install and count as created by it.
    /// </summary>
    public async Task<ModpackImportResult> ImportAsync(
        string filePath,
        MinecraftInstance instance,
        bool curseForge,
        Modpack? source,
        bool newInstance,
        IProgress<InstallProgress> progress,
        CancellationToken cancellationToken)
    {
        // Validation happens before anything is created, so these failures leave no backup folder
        // or record behind.
        ArgumentNullException.ThrowIfNull(instance);
        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException("The modpack file does not exist: " + filePath, filePath);
        }

        var folder = GetInstanceFolder(instance);
        // The file name is only a fallback name; the pack's own index or manifest name replaces it
        // when it is not blank. Keeping CreatedAt from the source lets a re-import under the same
        // id keep its place in the date order.
        var modpack = new Modpack
        {
            Id = source?.Id ?? Guid.NewGuid(),
            InstanceId = instance.Id,
            Name = Path.GetFileNameWithoutExtension(filePath),
            SourceFilePath = Path.GetFullPath(filePath),
            ModrinthProjectId = source?.ModrinthProjectId ?? string.Empty,
            CurseForgeProjectId = source?.CurseForgeProjectId ?? string.Empty,
            SourceVersionId = source?.SourceVersionId ?? string.Empty,
            PreviousSourceVersionId = source?.PreviousSourceVersionId ?? string.Empty,
            LastUpdatedAt = source?.LastUpdatedAt,
            CreatedAt = source?.CreatedAt ?? DateTimeOffset.UtcNow
        };
        // The backup folder is keyed by the record id, so a later rollback finds it through the id
        // alone.
        var session = new ImportSession(instance.GameDirectory, GetBackupDirectory(folder, modpack.Id), newInstance);
        // These two lists only feed the result; the session's own lists are what rollback uses.
        var downloaded = new List<string>();
        var imported = new List<string>();
        try
        {
            // The archive is closed before the gate is taken, so the pack file is no longer open
            // while the record is written.
            using (var archive = ZipFile.OpenRead(filePath))
            {
                if (curseForge)
                {
                    await ImportCurseForgeAsync(archive, modpack, session, downloaded, imported, progress, cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    await ImportModrinthAsync(archive, modpack, session, downloaded, imported, progress, cancellationToken).ConfigureAwait(false);
                }
            }

            // The gate covers only the record update, not the downloads, so several imports can
            // write files at the same time.
            await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                var entries = await ReadEntriesAsync(folder, cancellationToken).ConfigureAwait(false);
                // Removing any entry with the same id first means a re-import under a kept id
                // replaces its record instead of adding a second one.
                entries.RemoveAll(entry => entry.Modpack.Id == modpack.Id);
                entries.Add(new ModpackEntry { Modpack = modpack, CreatedFiles = session.Created, ReplacedFiles = session.Replaced });
                await WriteEntriesAsync(folder, entries).ConfigureAwait(false);
            }
            finally
            {
                _gate.Release();
            }
        }
        catch
        {
            // A failed or cancelled import leaves no half of the pack behind.
            RestoreFiles(instance.GameDirectory, session.BackupDirectory, session.Created, session.Replaced);
            // The original exception is rethrown after cleanup; if RestoreFiles itself throws,
            // that exception is the one the caller sees instead.
            throw;
        }

        // Completion is reported only when the files and the record are both written.
        progress.Report(new InstallProgress("Completed", modpack.Name, 1, 1, 100));
        return new ModpackImportResult(modpack, imported, downloaded);
    }

    /// <summary>
    /// The Minecraft version and loader a pack file asks for.
    /// </summary>
    public static (string MinecraftVersion, LoaderType LoaderType, string? LoaderVersion) ReadRequirements(
        string filePath,
        bool curseForge)
    {
        using var archive = ZipFile.OpenRead(filePath);
        if (curseForge)
        {
            var manifest = ReadManifest<CurseForgeManifest>(archive, CurseForgeManifestName);
            // Sorting descending on the bool puts primary loaders first, and the stable sort keeps
            // manifest order among equals. For example, "forge-47.2.0" splits at the first dash
            // into loader "forge" and version "47.2.0"; an id with no dash gives a null version.
            var loaderId = manifest.Minecraft?.ModLoaders?.OrderByDescending(loader => loader.Primary).FirstOrDefault()?.Id ?? string.Empty;
            var dash = loaderId.IndexOf('-');
            var loaderName = dash < 0 ? loaderId : loaderId[..dash];
            // Parsing ignores case, so "neoforge" maps to LoaderType.NeoForge; any name that does
            // not parse falls back to Vanilla.
            var loaderType = Enum.TryParse<LoaderType>(loaderName, ignoreCase: true, out var parsed) ? parsed : LoaderType.Vanilla;
            return (manifest.Minecraft?.Version ?? string.Empty, loaderType, dash < 0 ? null : loaderId[(dash + 1)..]);
        }

        // A missing dependencies object is treated as empty, so the result is an empty Minecraft
        // version and Vanilla.
        var dependencies = ReadManifest<MrpackIndex>(archive, ModrinthIndexName).Dependencies ?? [];
        var minecraftVersion = dependencies.GetValueOrDefault("minecraft") ?? string.Empty;
        foreach (var (key, loaderType) in LoaderKeys)
        {
            if (dependencies.TryGetValue(key, out var loaderVersion))
            {
                return (minecraftVersion, loaderType, loaderVersion);
            }
        }

        return (minecraftVersion, LoaderType.Vanilla, null);
    }

    public async Task<ModpackExportResult> ExportMrpackAsync(
        MinecraftInstance instance,
        string outputPath,
        IProgress<InstallProgress> progress,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(instance);
        if (string.IsNullOrWhiteSpace(outputPath))
        {
            throw new ArgumentException("Choose where to save the modpack.");
        }

        // The full output path is used to skip the archive itself if it is being written inside
        // one of the exported folders.
        var output = Path.GetFullPath(outputPath);
        var folder = GetInstanceFolder(instance);
        // A null read of the installed-mods list becomes an empty list, and then every mod file is
        // packed as an override.
        var mods = await new JsonFileStore<List<InstalledMod>>(Path.Combine(folder, "installed-mods.json")).ReadAsync(cancellationToken).ConfigureAwait(false) ?? [];
        var files = ExportFolders
            .Select(name => Path.Combine(instance.GameDirectory, name))
            .Where(Directory.Exists)
            .SelectMany(directory => Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories))
            .Where(path => !string.Equals(Path.GetFullPath(path), output, StringComparison.OrdinalIgnoreCase))
            .ToList();

        var indexed = new List<MrpackFile>();
        var overrides = new List<string>();
        for (var step = 0; step < files.Count; step++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Pack paths use forward slashes whatever the platform separator is.
            var relative = Path.GetRelativePath(instance.GameDirectory, files[step]).Replace('\\', '/');
            // Percent is the share of files already finished, e.g. step 3 of 12 reports 25; with
            // no files the loop never runs, so there is no division by zero.
            progress.Report(new InstallProgress("Exporting", relative, step, files.Count, step * 100d / files.Count));
            var fileName = Path.GetFileName(relative);
            // Only files under mods/ can be linked, and only through an installed-mod record that
            // has a Modrinth version id and whose recorded file name, or the name of its recorded
            // path, equals this file's name.
            var mod = relative.StartsWith("mods/", StringComparison.Ordinal)
                ? mods.FirstOrDefault(candidate => !string.IsNullOrWhiteSpace(candidate.ModrinthVersionId)
                    && (candidate.FileName == fileName || Path.GetFileName(candidate.FilePath) == fileName))
                : null;
            // Each matching mod costs one Modrinth request plus hashing of the local file.
            var indexEntry = mod is null ? null : await FindModrinthFileAsync(mod.ModrinthVersionId!, files[step], relative, cancellationToken).ConfigureAwait(false);
            if (indexEntry is null)
            {
                overrides.Add(relative);
            }
            else
            {
                indexed.Add(indexEntry);
            }
        }

        // The last entry in the records file supplies name, version and summary; that is the most
        // recently added record, since imports and restores append to the end.
        var record = (await ReadEntriesAsync(folder, cancellationToken).ConfigureAwait(false)).LastOrDefault()?.Modpack;
        var dependencies = new Dictionary<string, string> { ["minecraft"] = instance.MinecraftVersion };
        // On a tuple array, FirstOrDefault returns a default tuple whose Key is null when no
        // loader type matches, Vanilla included, so only the minecraft dependency is written.
        var loaderKey = LoaderKeys.FirstOrDefault(pair => pair.LoaderType == instance.LoaderType).Key;
        if (loaderKey is not null && !string.IsNullOrWhiteSpace(instance.LoaderVersion))
        {
            dependencies[loaderKey] = instance.LoaderVersion;
        }

        // Format version 1 and the game name are fixed; a blank recorded version becomes "1.0.0".
        var index = new MrpackIndex(
            1,
            "minecraft",
            string.IsNullOrWhiteSpace(record?.Version) ? "1.0.0" : record.Version,
            record?.Name ?? instance.Name,
            record?.Summary ?? instance.Description,
            indexed,
            dependencies);

        Directory.CreateDirectory(Path.GetDirectoryName(output)!);
        // Writing to a side file and moving it means an existing archive at the output path is
        // replaced only by a finished one.
        var temporaryPath = output + ".tmp";
        try
        {
            // The nested usings dispose the archive before the stream, which writes the zip's
            // central directory; both must be closed before the move.
            await using (var stream = File.Create(temporaryPath))
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
            {
                await using (var indexStream = archive.CreateEntry(ModrinthIndexName).Open())
                {
                    await JsonSerializer.SerializeAsync(indexStream, index, JsonOptions, cancellationToken).ConfigureAwait(false);
                }

                foreach (var relative in overrides)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Override entries keep their game-relative path under overrides/, which is
                    // where the Modrinth import looks for them.
                    archive.CreateEntryFromFile(Path.Combine(instance.GameDirectory, relative), "overrides/" + relative);
                }
            }

            File.Move(temporaryPath, output, overwrite: true);
        }
        finally
        {
            // After a successful move the side file no longer exists, and File.Delete does nothing
            // for a missing file; after a failure this removes the partial archive.
            File.Delete(temporaryPath);
        }

        progress.Report(new InstallProgress("Completed", Path.GetFileName(output), files.Count, files.Count, 100));
        // The result counts packed overrides and linked index files separately.
        return new ModpackExportResult(output, overrides.Count, indexed.Count);
    }

    public async Task<ModpackRollbackResult> RollbackImportAsync(
        Guid modpackId,
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // FindAsync throws when no instance folder records this id or its instance is gone, so
            // nothing is changed in that case.
            var (folder, entries, entry, instance) = await FindAsync(modpackId, cancellationToken).ConfigureAwait(false);
            // Created files are deleted and replaced ones copied back from the backup, after which
            // the backup folder is removed; the record is then dropped, so a rollback cannot run
            // twice.
            var (restored, deleted) = RestoreFiles(instance.GameDirectory, GetBackupDirectory(folder, modpackId), entry.CreatedFiles, entry.ReplacedFiles);
            entries.Remove(entry);
            await WriteEntriesAsync(folder, entries).ConfigureAwait(false);
            return new ModpackRollbackResult(modpackId, restored, deleted);
        }
        finally
        {
            _gate.Release();
        }
    }

    public Task<Modpack> UpdateMetadataAsync(
        ModpackMetadataUpdateRequest request,
        CancellationToken cancellationToken = default)
    {
        // The name is required, while a null version or summary is stored as an empty string; all
        // three are trimmed.
        ArgumentNullException.ThrowIfNull(request);
        if (string.IsNullOrWhiteSpace(request.Name))
        {
            throw new ArgumentException("Enter a name for the modpack.");
        }

        return ChangeAsync(request.ModpackId, modpack =>
        {
            modpack.Name = request.Name.Trim();
            modpack.Version = request.Version?.Trim() ?? string.Empty;
            modpack.Summary = request.Summary?.Trim() ?? string.Empty;
        }, cancellationToken);
    }

    public async Task<(Modpack Modpack, MinecraftInstance Instance)> GetAsync(
        Guid modpackId,
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The returned Modpack is freshly read from disk; changing it saves nothing unless it
            // goes through ChangeAsync.
            var found = await FindAsync(modpackId, cancellationToken).ConfigureAwait(false);
            return (found.Entry.Modpack, found.Instance);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<Modpack> ChangeAsync(
        Guid modpackId,
        Action<Modpack> change,
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var (folder, entries, entry, _) = await FindAsync(modpackId, cancellationToken).ConfigureAwait(false);
            // The change runs under the gate, so it must not call gated methods of this service.
            // If it throws, nothing is written.
            change(entry.Modpack);
            await WriteEntriesAsync(folder, entries).ConfigureAwait(false);
            return entry.Modpack;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Copies the pack's record, its backups and the current game files it wrote into
    /// {instance folder}/modpack-restore/{id:N}-{time}; returns that folder.
    /// </summary>
    public async Task<string> CreateRestorePointAsync(Guid modpackId, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var (folder, _, entry, instance) = await FindAsync(modpackId, cancellationToken).ConfigureAwait(false);
            // The folder name joins the id in "N" form with the UTC time down to milliseconds.
            var restorePoint = Path.Combine(folder, "modpack-restore", $"{modpackId:N}-{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}");
            // The "files" subfolder mirrors the game directory for every path the pack wrote;
            // paths the user has since deleted are skipped.
            foreach (var relative in entry.CreatedFiles.Concat(entry.ReplacedFiles))
            {
                var current = ResolveInside(instance.GameDirectory, relative);
                if (File.Exists(current))
                {
                    CopyFile(current, ResolveInside(Path.Combine(restorePoint, "files"), relative));
                }
            }

            // The backup copy keeps the files as they were before the pack, so restoring this
            // point can still be rolled back later.
            CopyDirectory(GetBackupDirectory(folder, modpackId), Path.Combine(restorePoint, "backup"));
            await new JsonFileStore<ModpackEntry>(Path.Combine(restorePoint, "record.json")).WriteAsync(entry, cancellationToken).ConfigureAwait(false);
            return restorePoint;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Puts the pack back as it was when the restore point was made.
    /// </summary>
    public async Task RestoreAsync(string restorePoint, CancellationToken cancellationToken = default)
    {
        // The restore point is read before the gate is taken; a point without record.json is
        // refused before any file is touched.
        var saved = await new JsonFileStore<ModpackEntry>(Path.Combine(restorePoint, "record.json")).ReadAsync(cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidDataException("The restore point has no modpack record: " + restorePoint);
        var instance = await instanceWorkflowService.GetByIdAsync(saved.Modpack.InstanceId, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("The instance of the modpack no longer exists.");
        var folder = GetInstanceFolder(instance);
        var backupDirectory = GetBackupDirectory(folder, saved.Modpack.Id);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var entries = await ReadEntriesAsync(folder, cancellationToken).ConfigureAwait(false);
            // Whatever record has this id now (the old one, half rolled back, or the new version)
            // is undone first, so the copies below land on the files as they were before the pack.
            if (entries.FirstOrDefault(entry => entry.Modpack.Id == saved.Modpack.Id) is { } current)
            {
                RestoreFiles(instance.GameDirectory, backupDirectory, current.CreatedFiles, current.ReplacedFiles);
                entries.Remove(current);
            }

            // Copying the saved files only after the undo means they overwrite the pre-pack state,
            // not a newer version of the pack.
            CopyDirectory(Path.Combine(restorePoint, "files"), instance.GameDirectory);
            // The current backup folder is emptied first so the restored one holds exactly the
            // saved backups and no leftovers.
            FileSystemHelpers.DeleteDirectory(backupDirectory);
            CopyDirectory(Path.Combine(restorePoint, "backup"), backupDirectory);
            // The saved record goes to the end of the list, so it becomes the record an export
            // reads.
            entries.Add(saved);
            await WriteEntriesAsync(folder, entries).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task ImportModrinthAsync(
        ZipArchive archive,
        Modpack modpack,
        ImportSession session,
        List<string> downloaded,
        List<string> imported,
        IProgress<InstallProgress> progress,
        CancellationToken cancellationToken)
    {
        var index = ReadManifest<MrpackIndex>(archive, ModrinthIndexName);
        // A missing game field is accepted as Minecraft; only a different named game is refused.
        if (!string.Equals(index.Game ?? "minecraft", "minecraft", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException($"The modpack is for the game '{index.Game}', not Minecraft.");
        }

        modpack.Name = string.IsNullOrWhiteSpace(index.Name) ? modpack.Name : index.Name.Trim();
        modpack.Version = index.VersionId?.Trim() ?? string.Empty;
        modpack.Summary = index.Summary?.Trim() ?? string.Empty;
        // Files whose client env is "unsupported", in any case, are skipped; a missing env or any
        // other value keeps the file. E.g. env {client: "unsupported", server: "required"} is left
        // out.
        var files = (index.Files ?? [])
            .Where(file => !string.Equals(file.Env?.GetValueOrDefault("client"), "unsupported", StringComparison.OrdinalIgnoreCase))
            .ToList();
        // Client overrides are listed after common ones and extracted with overwrite, so at a
        // shared path the client version wins.
        var overrides = FindOverrides(archive, "overrides/", "client-overrides/");
        var total = files.Count + overrides.Count;
        for (var step = 0; step < files.Count; step++)
        {
            var file = files[step];
            // A file with no non-blank link throws, and the caller then undoes everything written
            // so far.
            var url = file.Downloads?.FirstOrDefault(link => !string.IsNullOrWhiteSpace(link))
                ?? throw new InvalidDataException($"The modpack lists {file.Path} without a download link.");
            progress.Report(new InstallProgress("Downloading", Path.GetFileName(file.Path), step, total, step * 100d / total));
            // Prepare runs before the download so any existing file is backed up before it is
            // overwritten.
            var target = session.Prepare(file.Path);
            // The listed sha1, if any, is handed to the download queue with the download.
            await downloadQueue.DownloadAsync(url, target, file.Hashes?.GetValueOrDefault("sha1"), null, cancellationToken).ConfigureAwait(false);
            // The path is recorded as the index wrote it, without normalizing.
            downloaded.Add(file.Path);
        }

        // Overrides come after the downloads, so an override at the same path replaces a
        // downloaded file.
        ExtractOverrides(overrides, session, imported, files.Count, total, progress, cancellationToken);
    }

    private async Task ImportCurseForgeAsync(
        ZipArchive archive,
        Modpack modpack,
        ImportSession session,
        List<string> downloaded,
        List<string> imported,
        IProgress<InstallProgress> progress,
        CancellationToken cancellationToken)
    {
        var manifest = ReadManifest<CurseForgeManifest>(archive, CurseForgeManifestName);
        modpack.Name = string.IsNullOrWhiteSpace(manifest.Name) ? modpack.Name : manifest.Name.Trim();
        modpack.Version = manifest.Version?.Trim() ?? string.Empty;
        // The author, when given, becomes a "By ..." summary; the manifest has no summary field.
        modpack.Summary = string.IsNullOrWhiteSpace(manifest.Author) ? string.Empty : "By " + manifest.Author.Trim();
        // Optional files are skipped; a file entry without a required flag counts as required
        // through the parameter default.
        var files = (manifest.Files ?? []).Where(file => file.Required).ToList();
        // Surrounding slashes are trimmed so the prefix check below gets exactly one trailing
        // slash.
        var overridesFolder = string.IsNullOrWhiteSpace(manifest.Overrides) ? "overrides" : manifest.Overrides.Trim('/', '\\');
        var overrides = FindOverrides(archive, overridesFolder + "/");
        var total = files.Count + overrides.Count;
        for (var step = 0; step < files.Count; step++)
        {
            // Files are resolved one at a time, one API request each.
            var file = await curseForgeClient.GetFileAsync(files[step].ProjectId, files[step].FileId, cancellationToken).ConfigureAwait(false);
            // A file without a direct link stops the whole import, which the caller then undoes.
            if (string.IsNullOrWhiteSpace(file.DownloadUrl))
            {
                throw new InvalidOperationException($"{file.DisplayName} can only be downloaded on the CurseForge website.");
            }

            // Every CurseForge file goes into mods/; taking only the file name keeps a
            // server-supplied name from pointing into other folders.
            var relative = "mods/" + Path.GetFileName(file.FileName);
            progress.Report(new InstallProgress("Downloading", file.FileName, step, total, step * 100d / total));
            var target = session.Prepare(relative);
            await downloadQueue.DownloadAsync(file.DownloadUrl, target, file.Sha1, null, cancellationToken).ConfigureAwait(false);
            downloaded.Add(relative);
        }

        ExtractOverrides(overrides, session, imported, files.Count, total, progress, cancellationToken);
    }

    /// <summary>
    /// Matching ignores case and backslashes; directory entries, which end in '/', are dropped.
    /// E.g. with prefix "overrides/", "overrides/config/a.toml" yields "config/a.toml", while
    /// "client-overrides/x" does not match.
    /// </summary>
    private static List<(ZipArchiveEntry Entry, string Relative)> FindOverrides(
        ZipArchive archive,
        params string[] prefixes) =>
        prefixes
            .SelectMany(prefix => archive.Entries
                .Select(entry => (Entry: entry, Name: entry.FullName.Replace('\\', '/')))
                .Where(item => item.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && !item.Name.EndsWith('/'))
                .Select(item => (item.Entry, item.Name[prefix.Length..])))
            .ToList();

    /// <summary>
    /// done starts at the number of downloads so progress continues where downloading stopped: with
    /// 10 downloads and 5 overrides, the first override reports 10 of 15, about 66.7 percent.
    /// </summary>
    private static void ExtractOverrides(
        List<(ZipArchiveEntry Entry, string Relative)> overrides,
        ImportSession session,
        List<string> imported,
        int done,
        int total,
        IProgress<InstallProgress> progress,
        CancellationToken cancellationToken)
    {
        foreach (var (entry, relative) in overrides)
        {
            cancellationToken.ThrowIfCancellationRequested();
            progress.Report(new InstallProgress("Copying overrides", relative, done, total, done * 100d / total));
            // Prepare normalizes the path, refuses paths leading outside the game directory and
            // backs up an existing file before extraction overwrites it.
            entry.ExtractToFile(session.Prepare(relative), overwrite: true);
            imported.Add(relative);
            done++;
        }
    }

    private async Task<MrpackFile?> FindModrinthFileAsync(
        string versionId,
        string path,
        string relative,
        CancellationToken cancellationToken)
    {
        string sha1;
        string sha512;
        // Both hashes are taken from one open stream; rewinding is required, or the second hash
        // would be taken over no bytes.
        await using (var stream = File.OpenRead(path))
        {
            sha1 = Convert.ToHexStringLower(await SHA1.HashDataAsync(stream, cancellationToken).ConfigureAwait(false));
            stream.Position = 0;
            sha512 = Convert.ToHexStringLower(await SHA512.HashDataAsync(stream, cancellationToken).ConfigureAwait(false));
        }

        ModrinthProjectVersion version;
        try
        {
            // Only HTTP failures turn into an override; any other exception aborts the export.
            version = await modrinthClient.GetVersionAsync(versionId, cancellationToken).ConfigureAwait(false);
        }
        catch (HttpRequestException)
        {
            // Without the version the file cannot be linked; it is packed as an override instead.
            return null;
        }

        // Only a file that downloads to the same bytes can be listed instead of packed.
        var remote = version.Files.FirstOrDefault(file => string.Equals(file.Sha1, sha1, StringComparison.OrdinalIgnoreCase));
        // The entry lists the local hashes, the remote file's URL and the local size; env stays
        // null and is omitted when written.
        return remote is null
            ? null
            : new MrpackFile(relative, new() { ["sha1"] = sha1, ["sha512"] = sha512 }, null, [remote.Url], new FileInfo(path).Length);
    }

    private async Task<(string Folder, List<ModpackEntry> Entries, ModpackEntry Entry, MinecraftInstance Instance)> FindAsync(
        Guid modpackId,
        CancellationToken cancellationToken)
    {
        // Lookup by id alone means scanning every instance folder that has a records file until
        // one lists the id.
        var instancesDirectory = appDataService.Paths.InstancesDirectory;
        var folders = Directory.Exists(instancesDirectory) ? Directory.GetDirectories(instancesDirectory) : [];
        foreach (var folder in folders.Where(folder => File.Exists(Path.Combine(folder, RecordsFileName))))
        {
            var entries = await ReadEntriesAsync(folder, cancellationToken).ConfigureAwait(false);
            if (entries.FirstOrDefault(entry => entry.Modpack.Id == modpackId) is { } entry)
            {
                var instance = await instanceWorkflowService.GetByIdAsync(entry.Modpack.InstanceId, cancellationToken).ConfigureAwait(false)
                    ?? throw new InvalidOperationException("The instance of the modpack no longer exists.");
                // The entry returned is an element of the returned list, so callers can remove or
                // change it and write that same list back.
                return (folder, entries, entry, instance);
            }
        }

        throw new InvalidOperationException("The modpack is no longer recorded for any instance.");
    }

    /// <summary>
    /// A null read, e.g. no records file yet, yields an empty list.
    /// </summary>
    private static async Task<List<ModpackEntry>> ReadEntriesAsync(
        string folder,
        CancellationToken cancellationToken) =>
        await new JsonFileStore<List<ModpackEntry>>(Path.Combine(folder, RecordsFileName)).ReadAsync(cancellationToken).ConfigureAwait(false) ?? [];

    // Once the files are changed the record has to follow, so the write is not cancelled.
    private static Task WriteEntriesAsync(string folder, List<ModpackEntry> entries) =>
        new JsonFileStore<List<ModpackEntry>>(Path.Combine(folder, RecordsFileName)).WriteAsync(entries, CancellationToken.None);

    private static T ReadManifest<T>(ZipArchive archive, string name)
    {
        // The message names the pack type from the file that was missing.
        var entry = archive.GetEntry(name)
            ?? throw new InvalidDataException($"This is not a {(name == ModrinthIndexName ? "Modrinth" : "CurseForge")} modpack: {name} is missing.");
        using var stream = entry.Open();
        // A JSON literal null is refused here; malformed JSON surfaces as the serializer's own
        // exception.
        return JsonSerializer.Deserialize<T>(stream, JsonOptions) ?? throw new InvalidDataException(name + " is empty.");
    }

    /// <summary>
    /// The instance folder is the parent of the game directory, e.g. ".../instances/abc/minecraft"
    /// gives ".../instances/abc".
    /// </summary>
    private static string GetInstanceFolder(MinecraftInstance instance) =>
        Path.GetDirectoryName(Path.GetFullPath(instance.GameDirectory))
        ?? throw new InvalidOperationException($"The instance '{instance.Name}' has no game directory.");

    /// <summary>
    /// "N" writes the id as 32 hex digits without hyphens.
    /// </summary>
    private static string GetBackupDirectory(string folder, Guid modpackId) =>
        Path.Combine(folder, "modpack-backups", modpackId.ToString("N"));

    private static (List<string> Restored, List<string> Deleted) RestoreFiles(
        string gameDirectory,
        string backupDirectory,
        IEnumerable<string> created,
        IEnumerable<string> replaced)
    {
        // Created files are removed first, then backups copied back; Prepare never puts one path
        // in both lists.
        var deleted = new List<string>();
        foreach (var relative in created)
        {
            var path = ResolveInside(gameDirectory, relative);
            // A download cut short leaves its partial file beside the target.
            if (File.Exists(path + ".part"))
            {
                File.Delete(path + ".part");
            }

            // Only files that still exist are counted as deleted.
            if (File.Exists(path))
            {
                File.Delete(path);
                deleted.Add(relative);
            }
        }

        var restored = new List<string>();
        foreach (var relative in replaced)
        {
            var backup = ResolveInside(backupDirectory, relative);
            // A replaced path with no backup left is skipped rather than failing.
            if (File.Exists(backup))
            {
                CopyFile(backup, ResolveInside(gameDirectory, relative));
                restored.Add(relative);
            }
        }

        // Removing the backups here means the same lists cannot restore originals a second time.
        FileSystemHelpers.DeleteDirectory(backupDirectory);
        return (restored, deleted);
    }

    /// <summary>
    /// The full path of a pack path under <paramref name="root" />; paths leading outside are refused.
    /// </summary>
    private static string ResolveInside(string root, string relative) =>
        FileSystemHelpers.ResolveInside(root, relative.Replace('\\', '/').TrimStart('/'))
        ?? throw new InvalidDataException("The modpack names a file outside the instance: " + relative);

    /// <summary>
    /// Creates the parent folders and overwrites any existing file.
    /// </summary>
    private static void CopyFile(string source, string destination)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        File.Copy(source, destination, overwrite: true);
    }

    /// <summary>
    /// A pack may have no backup or no files of its own, so a missing folder copies nothing.
    /// </summary>
    private static void CopyDirectory(string source, string destination)
    {
        if (Directory.Exists(source))
        {
            FileSystemHelpers.CopyDirectory(source, destination);
        }
    }

    /// <summary>
    /// Tracks what one import changes: files it created and files it replaced (kept in the backup folder).
    /// </summary>
    private sealed class ImportSession(string gameDirectory, string backupDirectory, bool newInstance)
    {
        /// <summary>
        /// Derived from the record id, so it is the same folder rollback and restore points use.
        /// </summary>
        public string BackupDirectory { get; } = backupDirectory;

        public List<string> Created { get; } = [];

        public List<string> Replaced { get; } = [];

        /// <summary>
        /// The first time a path is seen decides its kind: an existing file is copied to the backup
        /// and marked replaced, otherwise it is marked created. Later calls for the same path, such
        /// as an override over a downloaded file, add nothing, so the backup keeps the file from
        /// before the import. In a new instance existing files count as created, so rollback
        /// deletes them.
        /// </summary>
        public string Prepare(string relativePath)
        {
            // Normalizing makes "mods\a.jar" and "/mods/a.jar" the same key "mods/a.jar".
            var relative = relativePath.Replace('\\', '/').TrimStart('/');
            var target = ResolveInside(gameDirectory, relative);
            if (!Created.Contains(relative) && !Replaced.Contains(relative))
            {
                if (!newInstance && File.Exists(target))
                {
                    CopyFile(target, ResolveInside(BackupDirectory, relative));
                    Replaced.Add(relative);
                }
                else
                {
                    Created.Add(relative);
                }
            }

            // The parent folder exists before the file is written.
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            return target;
        }
    }

    /// <summary>
    /// Persisted shape of one record: the modpack plus game-relative paths with forward slashes.
    /// </summary>
    private sealed class ModpackEntry
    {
        public Modpack Modpack { get; set; } = new();

        public List<string> CreatedFiles { get; set; } = [];

        public List<string> ReplacedFiles { get; set; } = [];
    }

    /// <summary>
    /// Read from and written as modrinth.index.json; with the Web options the keys are
    /// formatVersion, game, versionId, name, summary, files and dependencies.
    /// </summary>
    private sealed record MrpackIndex(
        int FormatVersion,
        string? Game,
        string? VersionId,
        string? Name,
        string? Summary,
        List<MrpackFile>? Files,
        Dictionary<string, string>? Dependencies);

    private sealed record MrpackFile(
        string Path,
        Dictionary<string, string>? Hashes,
        Dictionary<string, string>? Env,
        List<string>? Downloads,
        long FileSize);

    /// <summary>
    /// Read from manifest.json; only the fields used for requirements, naming, files and the
    /// overrides folder are mapped.
    /// </summary>
    private sealed record CurseForgeManifest(
        CurseForgeMinecraft? Minecraft,
        string? Name,
        string? Version,
        string? Author,
        List<CurseForgeManifestFile>? Files,
        string? Overrides);

    private sealed record CurseForgeMinecraft(string? Version, List<CurseForgeModLoader>? ModLoaders);

    private sealed record CurseForgeModLoader(string? Id, bool Primary);

    /// <summary>
    /// Project and file ids are resolved through the CurseForge client into a download link and
    /// hash.
    /// </summary>
    private sealed record CurseForgeManifestFile(int ProjectId, int FileId, bool Required = true);
}
