/*
 * Keeps the single-file packs in one folder of a game directory in step with a JSON list of
 * records stored in the instance folder. Each public method runs its work under one semaphore and
 * then calls private Core methods that never take it, so composite operations such as
 * UpdateAllAsync reuse them without blocking on their own lock. An install resolves the newest
 * file for the instance's Minecraft version from Modrinth or CurseForge. PlaceAsync then downloads
 * that file and rewrites the record list. Records are read again from disk on every call through a
 * new store.
 */
using System.Globalization;
using NovaLauncher.Application.Interfaces;
using NovaLauncher.Application.Models;
using NovaLauncher.Domain.Entities;
using NovaLauncher.Infrastructure.Downloads;
using NovaLauncher.Infrastructure.Files;
using static NovaLauncher.Infrastructure.Content.ContentDownloads;

namespace NovaLauncher.Infrastructure.Content;

/// <summary>
/// Installs single-file packs (resource packs, shader packs) into {GameDirectory}/{folder} and
/// records them, keyed by file name, in a JSON file in the instance folder. Packs are chosen by
/// Minecraft version only: one pack file serves every loader.
/// </summary>
internal sealed class PackInstaller(
    IModrinthClient modrinthClient,
    ICurseForgeClient? curseForgeClient,
    DownloadQueueService downloadQueue,
    string folderName,
    string recordsFileName)
{
    /// <summary>
    /// Capacity one, so at most one public call of this installer runs its body at a time, for all
    /// game instances alike. SemaphoreSlim is not reentrant, which is why the public methods never
    /// call each other and share the private Core methods instead.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// The recorded packs still on disk, then the untracked .zip files and folders as local packs.
    /// </summary>
    public Task<List<InstalledResourcePackSummary>> ListAsync(
        MinecraftInstance instance,
        CancellationToken cancellationToken) =>
        _gate.LockedAsync(async () =>
        {
            var folder = PackDirectory(instance);
            // Records whose file is gone from the folder are left out of the result but stay in
            // the JSON file. FilePath is rebuilt from the current folder rather than taken from
            // the record.
            var packs = (await ReadAsync(instance, cancellationToken).ConfigureAwait(false))
                .Where(pack => File.Exists(Path.Combine(folder, pack.FileName)))
                .Select(pack => pack with { FilePath = Path.Combine(folder, pack.FileName) })
                .ToList();
            // With no folder there are no untracked entries. The recorded ones already failed
            // File.Exists, so the result is then empty.
            if (Directory.Exists(folder))
            {
                // Any subfolder counts as a pack, but among files only .zip ones do. Names already
                // claimed by a record, compared with SameText, are skipped. An untracked entry
                // gets its folder name, or its file name without extension, as Name: Faithful.zip
                // becomes Faithful, with an empty version and no catalogue ids.
                var untracked = Directory.EnumerateFileSystemEntries(folder)
                    .Where(path => Directory.Exists(path) || path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                    .Where(path => !packs.Any(pack => SameText(pack.FileName, Path.GetFileName(path))))
                    .Order(StringComparer.OrdinalIgnoreCase)
                    .Select(path => new InstalledResourcePackSummary(
                        Directory.Exists(path) ? Path.GetFileName(path) : Path.GetFileNameWithoutExtension(path), string.Empty, Path.GetFileName(path), path, null, null, null, null));
                // Recorded packs come first in stored order, followed by untracked ones sorted
                // case-insensitively.
                packs.AddRange(untracked);
            }

            return packs;
        }, cancellationToken);

    /// <summary>
    /// Each catalogue pack whose newest compatible version differs from the installed one.
    /// </summary>
    public Task<List<(InstalledResourcePackSummary Pack, string LatestId, string LatestNumber)>> CheckAsync(
        MinecraftInstance instance,
        CancellationToken cancellationToken) =>
        _gate.LockedAsync(() => CheckCoreAsync(instance, cancellationToken), cancellationToken);

    public Task<InstalledResourcePackSummary> InstallFromModrinthAsync(
        MinecraftInstance instance,
        string slug,
        IProgress<InstallProgress> progress,
        CancellationToken cancellationToken) =>
        _gate.LockedAsync(() => InstallModrinthCoreAsync(instance, slug, progress, cancellationToken), cancellationToken);

    public Task<InstalledResourcePackSummary> InstallFromCurseForgeAsync(
        MinecraftInstance instance,
        string projectId,
        string title,
        IProgress<InstallProgress> progress,
        CancellationToken cancellationToken) =>
        _gate.LockedAsync(() => InstallCurseForgeCoreAsync(instance, projectId, title, progress, cancellationToken), cancellationToken);

    public Task<InstalledResourcePackSummary> UpdateAsync(
        MinecraftInstance instance,
        string fileName,
        IProgress<InstallProgress> progress,
        CancellationToken cancellationToken) =>
        _gate.LockedAsync(async () =>
        {
            // Only a recorded pack can be updated; an untracked file in the folder has no record,
            // so it throws here.
            var pack = (await ReadAsync(instance, cancellationToken).ConfigureAwait(false)).FirstOrDefault(record => SameText(record.FileName, fileName))
                ?? throw new InvalidOperationException($"{fileName} was not installed from Modrinth or CurseForge.");
            return await UpdateCoreAsync(instance, pack, progress, cancellationToken).ConfigureAwait(false);
        }, cancellationToken);

    public Task<List<InstalledResourcePackSummary>> UpdateAllAsync(
        MinecraftInstance instance,
        IProgress<InstallProgress> progress,
        CancellationToken cancellationToken) =>
        _gate.LockedAsync(async () =>
        {
            var updated = new List<InstalledResourcePackSummary>();
            // Only packs reported by CheckCoreAsync are reinstalled. Each update saves the records
            // on its own, so if one throws the loop stops and the packs updated before it stay
            // updated.
            foreach (var (pack, _, _) in await CheckCoreAsync(instance, cancellationToken).ConfigureAwait(false))
            {
                updated.Add(await UpdateCoreAsync(instance, pack, progress, cancellationToken).ConfigureAwait(false));
            }

            return updated;
        }, cancellationToken);

    /// <summary>
    /// Any difference between the installed version id and the newest compatible one counts as an
    /// update, not only a newer one. A pack with a Modrinth project id is checked on Modrinth only.
    /// CurseForge is asked only when there is no Modrinth id, a client was given and the project id
    /// parses as an int. Packs with neither are never reported.
    /// </summary>
    private async Task<List<(InstalledResourcePackSummary Pack, string LatestId, string LatestNumber)>> CheckCoreAsync(
        MinecraftInstance instance,
        CancellationToken cancellationToken)
    {
        var updates = new List<(InstalledResourcePackSummary, string, string)>();
        foreach (var pack in await ReadAsync(instance, cancellationToken).ConfigureAwait(false))
        {
            if (!string.IsNullOrWhiteSpace(pack.ModrinthProjectId))
            {
                var latest = await NewestModrinthAsync(instance, pack.ModrinthProjectId, cancellationToken).ConfigureAwait(false);
                if (latest is not null && !SameText(latest.Id, pack.ModrinthVersionId))
                {
                    updates.Add((pack, latest.Id, latest.VersionNumber));
                }
            }
            else if (curseForgeClient is not null && int.TryParse(pack.CurseForgeProjectId, CultureInfo.InvariantCulture, out var modId))
            {
                var latest = await NewestCurseForgeAsync(instance, modId, cancellationToken).ConfigureAwait(false);
                // CurseForge file ids are compared as invariant-culture text, and the file's
                // display name is reported as the latest version number.
                if (latest is not null && !SameText(FileId(latest), pack.CurseForgeFileId))
                {
                    updates.Add((pack, FileId(latest), latest.DisplayName));
                }
            }
        }

        return updates;
    }

    /// <summary>
    /// Reinstalls from the catalogue the record came from, Modrinth first, fetching whatever is
    /// newest now. It does not compare versions, so callers that want only real updates go through
    /// CheckCoreAsync first.
    /// </summary>
    private async Task<InstalledResourcePackSummary> UpdateCoreAsync(
        MinecraftInstance instance,
        InstalledResourcePackSummary pack,
        IProgress<InstallProgress> progress,
        CancellationToken cancellationToken)
    {
        if (!string.IsNullOrWhiteSpace(pack.ModrinthProjectId))
        {
            return await InstallModrinthCoreAsync(instance, pack.ModrinthProjectId, progress, cancellationToken).ConfigureAwait(false);
        }

        // With no CurseForge client, as in the shader installer, CurseForge records fall through
        // to the exception.
        if (curseForgeClient is not null && !string.IsNullOrWhiteSpace(pack.CurseForgeProjectId))
        {
            return await InstallCurseForgeCoreAsync(instance, pack.CurseForgeProjectId, pack.Name, progress, cancellationToken).ConfigureAwait(false);
        }

        throw new InvalidOperationException($"{pack.FileName} was not installed from a catalogue.");
    }

    private async Task<InstalledResourcePackSummary> InstallModrinthCoreAsync(
        MinecraftInstance instance,
        string slug,
        IProgress<InstallProgress> progress,
        CancellationToken cancellationToken)
    {
        // The slug is used only for GetProjectAsync. The record keeps project.ProjectId, which
        // SameProject and CheckCoreAsync use, and which UpdateCoreAsync later passes back in place
        // of a slug.
        var project = await modrinthClient.GetProjectAsync(slug, cancellationToken).ConfigureAwait(false);
        var version = await NewestModrinthAsync(instance, project.ProjectId, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException($"{project.Title} has no version for Minecraft {instance.MinecraftVersion}.");
        var file = version.PrimaryFile!;
        // The file name goes through SafeFileName before it becomes a path. FilePath stays empty
        // until PlaceAsync fills it in.
        var pack = new InstalledResourcePackSummary(
            project.Title, version.VersionNumber, ContentDownloads.SafeFileName(file.FileName), string.Empty, project.ProjectId, version.Id, null, null);
        return await PlaceAsync(instance, pack, file.Url, file.Sha1, progress, cancellationToken).ConfigureAwait(false);
    }

    private async Task<InstalledResourcePackSummary> InstallCurseForgeCoreAsync(
        MinecraftInstance instance,
        string projectId,
        string title,
        IProgress<InstallProgress> progress,
        CancellationToken cancellationToken)
    {
        // NumberStyles.None accepts digits only, so 238222 parses but " 238222", +5 and -1 do not.
        // A missing client throws the same ArgumentException as a bad id.
        if (curseForgeClient is null || !int.TryParse(projectId, NumberStyles.None, CultureInfo.InvariantCulture, out var modId))
        {
            throw new ArgumentException($"\"{projectId}\" is not a CurseForge project id.");
        }

        var file = await NewestCurseForgeAsync(instance, modId, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException($"{title} has no file for Minecraft {instance.MinecraftVersion}.");
        // A CurseForge file without a download URL cannot be fetched, so this throws before
        // anything is downloaded.
        var url = file.DownloadUrl ?? throw new InvalidOperationException($"The author of {title} does not allow downloads from other apps.");
        // The caller's title is stored as the name and the file's display name as the version.
        // FileId keeps the numeric file id as text for later comparison.
        var pack = new InstalledResourcePackSummary(
            title, file.DisplayName, ContentDownloads.SafeFileName(file.FileName), string.Empty, null, null, projectId, FileId(file));
        return await PlaceAsync(instance, pack, url, file.Sha1, progress, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Downloads the pack, then replaces the record (and file) of the same project or file name.
    /// </summary>
    private async Task<InstalledResourcePackSummary> PlaceAsync(
        MinecraftInstance instance,
        InstalledResourcePackSummary pack,
        string url,
        string? sha1,
        IProgress<InstallProgress> progress,
        CancellationToken cancellationToken)
    {
        var folder = PackDirectory(instance);
        pack = pack with { FilePath = Path.Combine(folder, pack.FileName) };
        // The download comes first: if it throws, this method has not yet touched the record list
        // or older pack files.
        await ContentDownloads.DownloadAsync(downloadQueue, url, pack.FilePath, sha1, progress, 0, 1, cancellationToken).ConfigureAwait(false);
        var records = await ReadAsync(instance, cancellationToken).ConfigureAwait(false);
        // Older files of the same project are deleted, except one with the new file name, because
        // that path now holds the new download. Replacing pack-1.0.zip with pack-1.1.zip deletes
        // pack-1.0.zip, while reinstalling pack-1.1.zip deletes nothing.
        foreach (var previous in records.Where(record => SameProject(record, pack)).ToList())
        {
            var previousPath = Path.Combine(folder, previous.FileName);
            if (!SameText(previous.FileName, pack.FileName) && File.Exists(previousPath))
            {
                File.Delete(previousPath);
            }
        }

        // Besides this project's records, any record with the same file name is dropped, even one
        // from another project. The list therefore never holds two records for one file.
        records.RemoveAll(record => SameProject(record, pack) || SameText(record.FileName, pack.FileName));
        records.Add(pack);
        // The write uses CancellationToken.None, so once files have been replaced, cancelling
        // cannot leave the records out of line with the folder.
        await Store(instance).WriteAsync(records, CancellationToken.None).ConfigureAwait(false);
        // Progress reaches 100 only after the records are saved.
        progress.Report(new InstallProgress("Installed", pack.FileName, 1, 1, 100));
        return pack;
    }

    /// <summary>
    /// A null project id on the new pack never matches, so a Modrinth install never replaces a
    /// CurseForge record by project, and the reverse. Modrinth ids are compared with SameText,
    /// while CurseForge ids must be exactly equal strings.
    /// </summary>
    private static bool SameProject(InstalledResourcePackSummary record, InstalledResourcePackSummary pack) =>
        (pack.ModrinthProjectId is not null && SameText(record.ModrinthProjectId, pack.ModrinthProjectId))
        || (pack.CurseForgeProjectId is not null && record.CurseForgeProjectId == pack.CurseForgeProjectId);

    private async Task<ModrinthProjectVersion?> NewestModrinthAsync(
        MinecraftInstance instance,
        string projectId,
        CancellationToken cancellationToken)
    {
        // null is passed as the loader filter because packs are chosen by Minecraft version alone.
        var versions = await modrinthClient.GetProjectVersionsAsync(projectId, instance.MinecraftVersion, null, cancellationToken).ConfigureAwait(false);
        return ContentDownloads.NewestCompatible(versions, instance.MinecraftVersion, null);
    }

    private async Task<CurseForgeFile?> NewestCurseForgeAsync(
        MinecraftInstance instance,
        int modId,
        CancellationToken cancellationToken)
    {
        // The null-forgiving operator relies on callers checking curseForgeClient first, as
        // CheckCoreAsync and InstallCurseForgeCoreAsync do.
        var files = await curseForgeClient!.GetFilesAsync(modId, instance.MinecraftVersion, null, cancellationToken).ConfigureAwait(false);
        return ContentDownloads.NewestCompatible(files, instance.MinecraftVersion);
    }

    /// <summary>
    /// Invariant culture makes the id text the same in every locale, for both the stored records
    /// and the comparisons.
    /// </summary>
    private static string FileId(CurseForgeFile file) => file.Id.ToString(CultureInfo.InvariantCulture);

    private string PackDirectory(MinecraftInstance instance) => Path.Combine(instance.GameDirectory, folderName);

    /// <summary>
    /// The records file sits in the parent of the game directory: for a GameDirectory of
    /// instances/a/minecraft, the resource pack installer uses
    /// instances/a/installed-resourcepacks.json. A new store is created for every read and write.
    /// </summary>
    private JsonFileStore<List<InstalledResourcePackSummary>> Store(MinecraftInstance instance) =>
        new(Path.Combine(Path.GetDirectoryName(instance.GameDirectory)!, recordsFileName));

    /// <summary>
    /// A null from the store becomes an empty list, so callers can iterate it and add to it without
    /// checks.
    /// </summary>
    private async Task<List<InstalledResourcePackSummary>> ReadAsync(
        MinecraftInstance instance,
        CancellationToken cancellationToken) =>
        await Store(instance).ReadAsync(cancellationToken).ConfigureAwait(false) ?? [];
}
