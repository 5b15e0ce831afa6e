using NovaLauncher.Application.Models;
using NovaLauncher.Infrastructure.Downloads;

namespace NovaLauncher.Infrastructure.Content;

/// <summary>
/// Steps shared by the mod, resource pack and shader pack installers.
/// </summary>
internal static class ContentDownloads
{
    /// <summary>
    /// The newest version with a file for the Minecraft version (and the loader, when given).
    /// </summary>
    public static ModrinthProjectVersion? NewestCompatible(
        IEnumerable<ModrinthProjectVersion> versions,
        string minecraftVersion,
        string? loader) =>
        versions
            .Where(version => version.PrimaryFile is not null
                && version.GameVersions.Contains(minecraftVersion, StringComparer.OrdinalIgnoreCase)
                && (loader is null || version.Loaders.Contains(loader, StringComparer.OrdinalIgnoreCase)))
            .OrderByDescending(version => version.DatePublished)
            .FirstOrDefault();

    public static CurseForgeFile? NewestCompatible(IEnumerable<CurseForgeFile> files, string minecraftVersion) =>
        files
            .Where(file => file.GameVersions.Contains(minecraftVersion, StringComparer.OrdinalIgnoreCase))
            .OrderByDescending(file => file.FileDate)
            .FirstOrDefault();

    public static bool SameText(
        string? left,
        string? right) => string.Equals(left, right, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A file name from a catalogue, refused when it would leave the target folder.
    /// </summary>
    public static string SafeFileName(string fileName)
    {
        var name = Path.GetFileName(fileName);
        return name.Length == 0 || name != fileName || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            ? throw new InvalidDataException($"The catalogue file name \"{fileName}\" is not usable.")
            : name;
    }

    /// <summary>
    /// Downloads one file of <paramref name="steps" /> through the queue, reporting it as step <paramref name="step" />.
    /// </summary>
    public static Task DownloadAsync(
        DownloadQueueService downloadQueue,
        string url,
        string destinationPath,
        string? sha1,
        IProgress<InstallProgress> progress,
        int step,
        int steps,
        CancellationToken cancellationToken)
    {
        var fileName = Path.GetFileName(destinationPath);
        progress.Report(new InstallProgress("Downloading", fileName, step, steps, step * 100d / steps));
        var bytes = new Progress<DownloadProgress>(download => progress.Report(new InstallProgress(
            "Downloading",
            fileName,
            step,
            steps,
            (step + (download.TotalBytes is > 0 ? (double)download.DownloadedBytes / download.TotalBytes.Value : 0)) * 100d / steps,
            download.DownloadedBytes,
            download.TotalBytes)));
        return downloadQueue.DownloadAsync(url, destinationPath, sha1, bytes, cancellationToken);
    }

    public static Task LockedAsync(this SemaphoreSlim gate, Func<Task> action, CancellationToken cancellationToken) =>
        gate.LockedAsync(async () =>
        {
            await action().ConfigureAwait(false);
            return true;
        }, cancellationToken);

    public static async Task<T> LockedAsync<T>(
        this SemaphoreSlim gate,
        Func<Task<T>> action,
        CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await action().ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }
}
