/*
 * Creates, lists and restores zip backups of the world folders of a game instance. Creating one
 * zips every world folder under saves into a .tmp file, renames it to a unique timestamped name
 * and then records it in the JSON index. Listing joins the index with the zips actually on disk.
 * Restoring extracts a zip to a scratch folder, backs up the current worlds and swaps folders in.
 * One semaphore serializes all three, and the core backup routine does not take it, so restore can
 * call it while holding the lock.
 */
using System.IO.Compression;
using NovaLauncher.Application.Interfaces;
using NovaLauncher.Application.Models;
using NovaLauncher.Domain.Entities;
using NovaLauncher.Infrastructure.Files;

namespace NovaLauncher.Infrastructure.Instances;

/// <summary>
/// Keeps zip backups of an instance's worlds ({GameDirectory}/saves/*) in
/// {RootDirectory}/backups/{instanceId:N}. Each zip holds the world folders at its top level; the
/// reason and time of each backup are kept in backups.json beside the zips.
/// </summary>
public sealed class InstanceBackupService(IAppDataService appDataService) : IInstanceBackupService
{
    private const string IndexFileName = "backups.json";
    private const string UnknownReason = "unknown";

    /// <summary>
    /// Shared by listing, creating and restoring; SemaphoreSlim is not reentrant, which is why
    /// restore calls the core routine instead of CreateWorldBackupAsync.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// The id is formatted as 32 hex digits without hyphens; this only builds the path, and the
    /// folder is created when a backup is written.
    /// </summary>
    public string GetBackupDirectory(Guid instanceId) =>
        Path.Combine(appDataService.Paths.RootDirectory, "backups", instanceId.ToString("N"));

    public async Task<IReadOnlyList<ManagedInstanceBackup>> GetManagedBackupsAsync(
        Guid instanceId,
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var directory = GetBackupDirectory(instanceId);
            if (!Directory.Exists(directory))
            {
                return [];
            }

            // Index entries whose zip has gone are skipped here rather than removed; they are
            // pruned when the next backup is written.
            var index = await ReadIndexAsync(directory, cancellationToken).ConfigureAwait(false);
            var backups = new List<ManagedInstanceBackup>();
            foreach (var entry in index)
            {
                var file = new FileInfo(Path.Combine(directory, entry.FileName));
                if (file.Exists)
                {
                    backups.Add(new ManagedInstanceBackup(file.FullName, entry.Reason, file.Length, entry.CreatedAt));
                }
            }

            // Zips that the index does not know (for example after the index was lost) are still
            // listed, with the file time as their creation time.
            foreach (var path in Directory.EnumerateFiles(directory, "*.zip"))
            {
                var file = new FileInfo(path);
                if (index.Any(entry => string.Equals(entry.FileName, file.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                // Unindexed zips get the reason unknown and their last write time, read as UTC.
                backups.Add(new ManagedInstanceBackup(
                    file.FullName,
                    UnknownReason,
                    file.Length,
                    new DateTimeOffset(file.LastWriteTimeUtc, TimeSpan.Zero)));
            }

            // Newest first, by the recorded time for indexed zips and the file time for the rest.
            return backups.OrderByDescending(backup => backup.CreatedAt).ToList();
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<ManagedInstanceBackup?> CreateWorldBackupAsync(
        MinecraftInstance instance,
        string reason,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(instance);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Null comes back when the instance has no game directory or no world folders; nothing
            // is written then.
            return await CreateWorldBackupCoreAsync(instance, reason, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Replaces the worlds of the instance with the worlds in the backup: each world folder in the
    /// zip replaces the same-named folder in saves, other worlds stay. The current worlds are
    /// backed up first with the reason "before restore".
    /// </summary>
    public async Task RestoreManagedBackupAsync(
        ManagedInstanceBackup backup,
        MinecraftInstance instance,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(backup);
        ArgumentNullException.ThrowIfNull(instance);
        if (string.IsNullOrWhiteSpace(instance.GameDirectory))
        {
            throw new InvalidOperationException($"The instance '{instance.Name}' has no game directory.");
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!File.Exists(backup.FilePath))
            {
                throw new FileNotFoundException("The backup file no longer exists.", backup.FilePath);
            }

            var savesDirectory = Path.Combine(instance.GameDirectory, "saves");
            // The scratch folder sits inside the game directory next to saves, so the moves below
            // stay on one volume, where Directory.Move can rename instead of failing.
            var workDirectory = Path.Combine(instance.GameDirectory, ".restore-" + Guid.NewGuid().ToString("N"));
            var extractedDirectory = Path.Combine(workDirectory, "new");
            var replacedDirectory = Path.Combine(workDirectory, "old");
            try
            {
                // The zip is extracted completely before anything in saves is touched, so a broken
                // or cancelled extraction leaves the worlds as they were.
                await ExtractAsync(backup.FilePath, extractedDirectory, cancellationToken).ConfigureAwait(false);
                // Runs only after extraction succeeded; if this backup throws, saves is still
                // untouched. It returns null without error when saves holds no worlds.
                await CreateWorldBackupCoreAsync(instance, "before restore", cancellationToken).ConfigureAwait(false);

                // From here on the swap runs to the end; a replaced world is first moved aside, so a
                // folder that is in use fails the move instead of being half deleted.
                Directory.CreateDirectory(savesDirectory);
                Directory.CreateDirectory(replacedDirectory);
                // Only top-level folders of the zip count as worlds; an entry MyWorld/level.dat
                // restores saves/MyWorld.
                foreach (var world in Directory.GetDirectories(extractedDirectory))
                {
                    var name = Path.GetFileName(world);
                    var target = Path.Combine(savesDirectory, name);
                    if (Directory.Exists(target))
                    {
                        // The displaced world ends up under old, which the cleanup below deletes;
                        // the before-restore zip is what keeps it.
                        Directory.Move(target, Path.Combine(replacedDirectory, name));
                    }

                    Directory.Move(world, target);
                }

                // Loose files at the zip's top level, which WriteZipAsync never writes, are moved
                // into saves over any same-named file.
                foreach (var file in Directory.GetFiles(extractedDirectory))
                {
                    File.Move(file, Path.Combine(savesDirectory, Path.GetFileName(file)), overwrite: true);
                }
            }
            finally
            {
                // Removes the extracted leftovers and the replaced worlds; IO and access errors
                // here are swallowed so they cannot replace the restore's own result or exception.
                TryDeleteDirectory(workDirectory);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<ManagedInstanceBackup?> CreateWorldBackupCoreAsync(
        MinecraftInstance instance,
        string reason,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // No game directory or no worlds means no zip and no index change.
        if (string.IsNullOrWhiteSpace(instance.GameDirectory))
        {
            return null;
        }

        var savesDirectory = Path.Combine(instance.GameDirectory, "saves");
        var worlds = Directory.Exists(savesDirectory) ? Directory.GetDirectories(savesDirectory) : [];
        if (worlds.Length == 0)
        {
            return null;
        }

        var directory = GetBackupDirectory(instance.Id);
        Directory.CreateDirectory(directory);
        var createdAt = DateTimeOffset.UtcNow;
        // The name is the UTC time to the millisecond, as worlds-yyyyMMdd-HHmmss-fff.zip; if that
        // name exists, -2, -3 and so on are appended until a free one is found.
        var fileName = $"worlds-{createdAt:yyyyMMdd-HHmmss-fff}.zip";
        for (var suffix = 2; File.Exists(Path.Combine(directory, fileName)); suffix++)
        {
            fileName = $"worlds-{createdAt:yyyyMMdd-HHmmss-fff}-{suffix}.zip";
        }

        var filePath = Path.Combine(directory, fileName);
        // A half-written zip keeps the .tmp ending and only gets its .zip name once complete.
        var temporaryPath = filePath + ".tmp";
        try
        {
            await WriteZipAsync(temporaryPath, savesDirectory, worlds, cancellationToken).ConfigureAwait(false);
            // No overwrite is needed: the name was checked free above and the gate keeps other
            // backups from this service claiming it meanwhile.
            File.Move(temporaryPath, filePath);
        }
        catch
        {
            // Removes the partial zip on any failure, including cancellation, before rethrowing.
            TryDeleteFile(temporaryPath);
            throw;
        }

        var storedReason = string.IsNullOrWhiteSpace(reason) ? UnknownReason : reason.Trim();
        try
        {
            var index = await ReadIndexAsync(directory, cancellationToken).ConfigureAwait(false);
            // Entries whose zip no longer exists are dropped here, so the index shrinks as zips
            // disappear from the folder.
            index.RemoveAll(entry => !File.Exists(Path.Combine(directory, entry.FileName)));
            index.Add(new BackupIndexEntry { FileName = fileName, Reason = storedReason, CreatedAt = createdAt });
            await new JsonFileStore<List<BackupIndexEntry>>(Path.Combine(directory, IndexFileName))
                .WriteAsync(index, cancellationToken)
                .ConfigureAwait(false);
        }
        catch
        {
            // A zip the index does not describe would show up with an unknown reason, so it is
            // removed when its entry could not be written.
            TryDeleteFile(filePath);
            throw;
        }

        // The size is read after the rename, from the finished zip.
        return new ManagedInstanceBackup(filePath, storedReason, new FileInfo(filePath).Length, createdAt);
    }

    private static async Task WriteZipAsync(
        string zipPath,
        string savesDirectory,
        string[] worlds,
        CancellationToken cancellationToken)
    {
        await using var output = new FileStream(zipPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true);
        // Declared after the file stream so it is disposed first, writing the zip's central
        // directory before the stream closes.
        using var archive = new ZipArchive(output, ZipArchiveMode.Create);
        foreach (var world in worlds)
        {
            // Directory entries keep empty folders, including a world with no files of its own.
            archive.CreateEntry(ToEntryName(savesDirectory, world) + "/");
            // Folder entries end in a slash, which is how ExtractAsync tells them from files.
            foreach (var folder in Directory.EnumerateDirectories(world, "*", SearchOption.AllDirectories))
            {
                archive.CreateEntry(ToEntryName(savesDirectory, folder) + "/");
            }

            foreach (var file in Directory.EnumerateFiles(world, "*", SearchOption.AllDirectories))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The game holds session.lock while a world is open; it carries no world data.
                if (string.Equals(Path.GetFileName(file), "session.lock", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Entry names are relative to saves with forward slashes, such as
                // MyWorld/region/r.0.0.mca, so each world folder sits at the zip's top level.
                var entry = archive.CreateEntry(ToEntryName(savesDirectory, file), CompressionLevel.Optimal);
                var lastWrite = File.GetLastWriteTime(file);
                // Zip entries store DOS times, which cover only the years 1980 to 2107; setting a
                // time outside that range throws, so such files keep the time set when the entry
                // was created.
                if (lastWrite.Year is >= 1980 and <= 2107)
                {
                    entry.LastWriteTime = lastWrite;
                }

                // Sharing read, write and delete lets the copy open files the running game may
                // still hold open for writing.
                await using var input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 81920, useAsync: true);
                await using var entryStream = entry.Open();
                await input.CopyToAsync(entryStream, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    private static async Task ExtractAsync(string zipPath, string destination, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(destination);
        using var archive = ZipFile.OpenRead(zipPath);
        foreach (var entry in archive.Entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // An entry that would land outside the scratch folder stops the whole extraction with
            // InvalidDataException, before that entry is written.
            var target = FileSystemHelpers.ResolveInside(destination, entry.FullName)
                ?? throw new InvalidDataException($"The backup contains an entry outside its folder: {entry.FullName}");
            // Folder entries only create the folder, so empty world folders come back too.
            if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\'))
            {
                Directory.CreateDirectory(target);
                continue;
            }

            // Parent folders are created here as well, since a zip need not list folder entries
            // before their files.
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            await using (var input = entry.Open())
            await using (var output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
            {
                await input.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
            }

            // Restores the file time kept in the zip, after the output stream has been closed so
            // the write cannot change it again.
            File.SetLastWriteTime(target, entry.LastWriteTime.DateTime);
        }
    }

    private static async Task<List<BackupIndexEntry>> ReadIndexAsync(
        string directory,
        CancellationToken cancellationToken)
    {
        var entries = await new JsonFileStore<List<BackupIndexEntry>>(Path.Combine(directory, IndexFileName))
            .ReadAsync(cancellationToken)
            .ConfigureAwait(false);
        // A missing or null index becomes an empty list, and entries with a blank file name are
        // dropped.
        return entries?.Where(entry => !string.IsNullOrWhiteSpace(entry.FileName)).ToList() ?? [];
    }

    /// <summary>
    /// With base C:\g\saves and path C:\g\saves\MyWorld\level.dat this gives MyWorld/level.dat.
    /// </summary>
    private static string ToEntryName(string baseDirectory, string path) =>
        Path.GetRelativePath(baseDirectory, path).Replace('\\', '/');

    /// <summary>
    /// Best-effort cleanup: IO and access errors are ignored so they do not replace the exception
    /// already being handled.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static void TryDeleteDirectory(string path)
    {
        try
        {
            FileSystemHelpers.DeleteDirectory(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// One record per zip in backups.json, matched to its zip by file name; CreatedAt is the same
    /// UTC time used in the file name.
    /// </summary>
    private sealed class BackupIndexEntry
    {
        public string FileName { get; set; } = string.Empty;

        /// <summary>
        /// An entry read without a reason keeps unknown.
        /// </summary>
        public string Reason { get; set; } = UnknownReason;

        public DateTimeOffset CreatedAt { get; set; }
    }
}
