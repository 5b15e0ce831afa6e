/*
 * Lists, imports, exports and deletes the worlds of a game instance, each on a thread-pool task.
 * Listing and import both end in ReadWorld, which takes the display name from level.dat and totals
 * the file sizes. Import extracts into a dot-named work folder that listing skips, and renames it
 * to a unique final name only after every entry is written. A finally block removes that work
 * folder when extraction fails or is cancelled. Export writes a .tmp zip and moves it over the
 * destination only when finished. Export and delete resolve caller-given folder names through
 * GetWorldDirectory.
 */
using System.IO.Compression;
using NovaLauncher.Application.Interfaces;
using NovaLauncher.Application.Models;
using NovaLauncher.Domain.Entities;
using NovaLauncher.Infrastructure.Files;
using NovaLauncher.Infrastructure.Nbt;

namespace NovaLauncher.Infrastructure.Worlds;

/// <summary>
/// The worlds of an instance are the folders in {GameDirectory}/saves; a world's name is
/// Data.LevelName in its level.dat. Imports unpack a zip's world (the folder holding level.dat)
/// into a new folder, exports zip a world folder with the folder at the top of the zip.
/// </summary>
public sealed class WorldManagerService : IWorldManagerService
{
    private const string LevelFileName = "level.dat";

    public Task<IReadOnlyList<InstalledWorldSummary>> GetWorldsAsync(
        MinecraftInstance instance,
        CancellationToken cancellationToken = default) =>
        Task.Run<IReadOnlyList<InstalledWorldSummary>>(() =>
        {
            var savesDirectory = GetSavesDirectory(instance);
            if (!Directory.Exists(savesDirectory))
            {
                return [];
            }

            // Dot-named folders, such as running imports, are skipped. The newest world by
            // level.dat write time comes first. Cancellation is checked per world because
            // ReadWorld walks every file.
            return Directory.GetDirectories(savesDirectory)
                .Where(path => !Path.GetFileName(path).StartsWith('.'))
                .Select(path =>
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    return ReadWorld(path);
                })
                .OrderByDescending(world => world.LastModifiedAt)
                .ToList();
        }, cancellationToken);

    public Task<WorldImportResult> ImportWorldArchiveAsync(
        MinecraftInstance instance,
        string archivePath,
        IProgress<InstallProgress> progress,
        CancellationToken cancellationToken = default) =>
        Task.Run(async () =>
        {
            if (string.IsNullOrWhiteSpace(archivePath) || !File.Exists(archivePath))
            {
                throw new FileNotFoundException("The world zip does not exist.", archivePath);
            }

            var savesDirectory = GetSavesDirectory(instance);
            using var archive = ZipFile.OpenRead(archivePath);
            // The world is the folder holding the shallowest level.dat; anything outside it is left out.
            var level = archive.Entries
                .Where(entry => string.Equals(Path.GetFileName(entry.FullName.Replace('\\', '/')), LevelFileName, StringComparison.OrdinalIgnoreCase))
                .OrderBy(entry => entry.FullName.Replace('\\', '/').Count(c => c == '/'))
                .FirstOrDefault()
                ?? throw new InvalidDataException("The zip holds no Minecraft world (no level.dat was found).");
            // Example: a shallowest level.dat at "pack/MyWorld/level.dat" gives prefix
            // "pack/MyWorld/" and the name "MyWorld". A level.dat at the zip root gives an empty
            // prefix, so the name comes from the zip file name: "MyWorld.zip" gives "MyWorld".
            // Ties in depth go to the first such entry in the archive.
            var levelPath = level.FullName.Replace('\\', '/');
            var prefix = levelPath[..^LevelFileName.Length];
            var worldName = prefix.Length > 0
                ? Path.GetFileName(prefix.TrimEnd('/'))
                : Path.GetFileNameWithoutExtension(archivePath);
            // Matching is ordinal and case-sensitive, and the trailing slash keeps "a/World/" from
            // matching "a/World2/". An empty prefix takes every entry.
            var entries = archive.Entries
                .Where(entry => entry.FullName.Replace('\\', '/').StartsWith(prefix, StringComparison.Ordinal))
                .ToList();

            Directory.CreateDirectory(savesDirectory);
            // The dot prefix keeps this folder out of GetWorldsAsync while extraction runs, and
            // the GUID keeps concurrent imports apart.
            var workDirectory = Path.Combine(savesDirectory, ".import-" + Guid.NewGuid().ToString("N"));
            var fileCount = 0;
            try
            {
                Directory.CreateDirectory(workDirectory);
                for (var index = 0; index < entries.Count; index++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var entry = entries[index];
                    var relative = entry.FullName.Replace('\\', '/')[prefix.Length..];
                    // The world folder's own directory entry maps to an empty path and has nothing
                    // to create.
                    if (relative.Length == 0)
                    {
                        continue;
                    }

                    // A null from ResolveInside is treated as an entry escaping the work folder,
                    // and it aborts the whole import.
                    var target = FileSystemHelpers.ResolveInside(workDirectory, relative)
                        ?? throw new InvalidDataException($"The zip contains an entry outside its world folder: {entry.FullName}");
                    progress.Report(new InstallProgress("Extracting world", relative, index, entries.Count));
                    // Names ending in '/' are zip directory entries. They are created but not
                    // counted in fileCount.
                    if (relative.EndsWith('/'))
                    {
                        Directory.CreateDirectory(target);
                        continue;
                    }

                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    await using (var input = entry.Open())
                    await using (var output = File.Create(target))
                    {
                        await input.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
                    }

                    fileCount++;
                }

                // The final name is picked just before the rename. Both paths lie in saves, and
                // Directory.Move throws if the destination already exists.
                var destination = Path.Combine(savesDirectory, UniqueFolderName(savesDirectory, worldName));
                Directory.Move(workDirectory, destination);
                progress.Report(new InstallProgress("World imported", null, entries.Count, entries.Count, 100));
                return new WorldImportResult(ReadWorld(destination), fileCount);
            }
            finally
            {
                // On success the work folder has already been renamed away. On failure or
                // cancellation this is the cleanup of the partial extraction.
                FileSystemHelpers.DeleteDirectory(workDirectory);
            }
        }, cancellationToken);

    public Task<WorldExportResult> ExportWorldAsync(
        MinecraftInstance instance,
        string folderName,
        string destinationPath,
        IProgress<InstallProgress> progress,
        CancellationToken cancellationToken = default) =>
        Task.Run(async () =>
        {
            var worldDirectory = GetWorldDirectory(instance, folderName);
            if (string.IsNullOrWhiteSpace(destinationPath))
            {
                throw new ArgumentException("Choose where to save the world zip.");
            }

            // session.lock is left out of the zip. The file list is taken once up front, so files
            // created during the export are not included.
            var files = Directory.GetFiles(worldDirectory, "*", SearchOption.AllDirectories)
                .Where(file => !string.Equals(Path.GetFileName(file), "session.lock", StringComparison.OrdinalIgnoreCase))
                .ToList();
            var fullDestination = Path.GetFullPath(destinationPath);
            Directory.CreateDirectory(Path.GetDirectoryName(fullDestination)!);
            // The zip is written beside the destination and moved over it only when complete, so
            // an existing zip at destinationPath survives a failed export.
            var temporaryPath = fullDestination + ".tmp";
            try
            {
                await using (var output = File.Create(temporaryPath))
                using (var archive = new ZipArchive(output, ZipArchiveMode.Create))
                {
                    for (var index = 0; index < files.Count; index++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        var relative = Path.GetRelativePath(worldDirectory, files[index]).Replace('\\', '/');
                        progress.Report(new InstallProgress("Exporting world", relative, index, files.Count));
                        // Entries are rooted at the folder name, e.g. "MyWorld/region/r.0.0.mca".
                        // ImportWorldArchiveAsync maps this back to a folder named MyWorld, or
                        // "MyWorld (2)" if that name is taken.
                        var entry = archive.CreateEntry(folderName + "/" + relative, CompressionLevel.Optimal);
                        // Sharing ReadWrite and Delete lets the export open files another process
                        // still holds open.
                        await using var input = new FileStream(files[index], FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                        await using var entryStream = entry.Open();
                        await input.CopyToAsync(entryStream, cancellationToken).ConfigureAwait(false);
                    }
                }

                File.Move(temporaryPath, fullDestination, overwrite: true);
            }
            finally
            {
                // After a successful move the .tmp file no longer exists and File.Delete does
                // nothing. After a failure this removes the partial zip.
                File.Delete(temporaryPath);
            }

            progress.Report(new InstallProgress("World exported", null, files.Count, files.Count, 100));
            return new WorldExportResult(files.Count);
        }, cancellationToken);

    public Task DeleteWorldAsync(
        MinecraftInstance instance,
        string folderName,
        CancellationToken cancellationToken = default) =>
        Task.Run(() => FileSystemHelpers.DeleteDirectory(GetWorldDirectory(instance, folderName)), cancellationToken);

    /// <summary>
    /// The name stays empty when level.dat is absent, unreadable or lacks Data.LevelName as a
    /// string. The size sums every file below the folder. The time is level.dat's write time, or
    /// the folder's when level.dat is missing, read as UTC.
    /// </summary>
    private static InstalledWorldSummary ReadWorld(string directory)
    {
        var levelPath = Path.Combine(directory, LevelFileName);
        var name = string.Empty;
        if (File.Exists(levelPath))
        {
            try
            {
                if (NbtSerializer.ReadFile(levelPath).GetValueOrDefault("Data") is Dictionary<string, object> data
                    && data.GetValueOrDefault("LevelName") is string levelName)
                {
                    name = levelName;
                }
            }
            catch (Exception ex) when (ex is InvalidDataException or EndOfStreamException or IOException)
            {
                // A damaged level.dat still lists the world, under its folder name.
            }
        }

        var files = Directory.GetFiles(directory, "*", SearchOption.AllDirectories).Select(file => new FileInfo(file)).ToList();
        var lastModified = File.Exists(levelPath) ? File.GetLastWriteTimeUtc(levelPath) : Directory.GetLastWriteTimeUtc(directory);
        return new InstalledWorldSummary(
            Path.GetFileName(directory),
            name,
            directory,
            files.Sum(file => file.Length),
            new DateTimeOffset(lastModified, TimeSpan.Zero));
    }

    /// <summary>
    /// Replaces invalid file-name characters with '_', then trims spaces and leading dots so the
    /// result is not skipped by GetWorldsAsync. A name left empty, such as "...", becomes "World".
    /// Example: "My:World" becomes "My_World" on Windows, then "My_World (2)", "(3)" and so on
    /// while a folder or file has that name.
    /// </summary>
    private static string UniqueFolderName(string savesDirectory, string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var clean = new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim().TrimStart('.');
        if (clean.Length == 0)
        {
            clean = "World";
        }

        var candidate = clean;
        for (var suffix = 2; Directory.Exists(Path.Combine(savesDirectory, candidate)) || File.Exists(Path.Combine(savesDirectory, candidate)); suffix++)
        {
            candidate = $"{clean} ({suffix})";
        }

        return candidate;
    }

    /// <summary>
    /// Throws for an instance without a game directory instead of resolving saves against the
    /// current directory.
    /// </summary>
    private static string GetSavesDirectory(MinecraftInstance instance)
    {
        ArgumentNullException.ThrowIfNull(instance);
        return string.IsNullOrWhiteSpace(instance.GameDirectory)
            ? throw new InvalidOperationException($"The instance '{instance.Name}' has no game directory.")
            : Path.Combine(instance.GameDirectory, "saves");
    }

    private static string GetWorldDirectory(MinecraftInstance instance, string folderName)
    {
        // Export and delete act only on a folder that exists now. A valid name whose folder is
        // gone gives DirectoryNotFoundException, not an empty result.
        if (string.IsNullOrWhiteSpace(folderName) || folderName is "." or ".." || folderName.IndexOfAny(['/', '\\']) >= 0)
        {
            throw new ArgumentException("The world folder name is not valid.");
        }

        var directory = Path.Combine(GetSavesDirectory(instance), folderName);
        return Directory.Exists(directory) ? directory : throw new DirectoryNotFoundException($"The world '{folderName}' no longer exists.");
    }
}
