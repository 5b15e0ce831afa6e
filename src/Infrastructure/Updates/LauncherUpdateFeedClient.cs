/*
 * Fetches a JSON update manifest from the configured feed address, checks and normalises it, then
 * streams the named package to disk while hashing it. DownloadPackageAsync takes a manifest as
 * GetLatestAsync returns it: PackageUrl is already absolute, and Sha256 is the value the download
 * is compared against. Free space is checked before writing. A shortfall is reported with the same
 * disk-full HResult that IsDiskFull tests, so callers can treat that early refusal and a real full
 * disk alike.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Options;
using NovaLauncher.Application.Models;
using NovaLauncher.Infrastructure.Configuration;

namespace NovaLauncher.Infrastructure.Updates;

/// <summary>
/// Reads the launcher update feed at <see cref="LauncherOptions.UpdateFeedUrl" /> and downloads the
/// package it names, verified against the feed's SHA-256.
/// </summary>
public sealed class LauncherUpdateFeedClient(HttpClient httpClient, IOptions<LauncherOptions> options)
{
    // ERROR_DISK_FULL and ERROR_HANDLE_DISK_FULL on Windows, ENOSPC on Unix.
    private const int DiskFullHResult = unchecked((int)0x80070070);
    private const int HandleDiskFullHResult = unchecked((int)0x80070027);
    private const int NoSpaceErrno = 28;

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public bool HasFeed => !string.IsNullOrWhiteSpace(options.Value.UpdateFeedUrl);

    /// <summary>
    /// Also true for the exception EnsureFreeSpace throws, because it carries DiskFullHResult.
    /// </summary>
    public static bool IsDiskFull(IOException exception) =>
        exception.HResult is DiskFullHResult or HandleDiskFullHResult or NoSpaceErrno;

    public async Task<LauncherUpdateManifest> GetLatestAsync(CancellationToken cancellationToken = default)
    {
        // new Uri(feedUrl) below throws UriFormatException when the configured address is not
        // absolute, even if the manifest itself is valid.
        var feedUrl = options.Value.UpdateFeedUrl;
        var manifest = await httpClient
            .GetFromJsonAsync<LauncherUpdateManifest>(feedUrl, JsonOptions, cancellationToken)
            .ConfigureAwait(false);
        // A null body, or a manifest missing any of the three required fields, throws instead of
        // returning a partial manifest. Missing release notes become empty strings.
        if (manifest is null ||
            string.IsNullOrWhiteSpace(manifest.Version) ||
            string.IsNullOrWhiteSpace(manifest.PackageUrl) ||
            string.IsNullOrWhiteSpace(manifest.Sha256))
        {
            throw new InvalidDataException("The launcher update feed has no version, package address or checksum.");
        }

        // A relative package address is resolved against the feed address.
        return manifest with
        {
            Version = manifest.Version.Trim(),
            PackageUrl = new Uri(new Uri(feedUrl), manifest.PackageUrl).AbsoluteUri,
            ReleaseNotes = manifest.ReleaseNotes ?? string.Empty,
            ReleaseNotesUrl = manifest.ReleaseNotesUrl ?? string.Empty
        };
    }

    /// <summary>
    /// Downloads to a ".part" file next to <paramref name="destinationPath" /> and moves it into
    /// place only when its SHA-256 matches. Too little free space throws an IOException that
    /// <see cref="IsDiskFull" /> recognises.
    /// </summary>
    public async Task DownloadPackageAsync(
        LauncherUpdateManifest manifest,
        string destinationPath,
        IProgress<DownloadProgress>? progress,
        CancellationToken cancellationToken = default)
    {
        // GetFullPath is applied first so that a bare file name still yields a folder to create
        // and to check for space.
        var directory = Path.GetDirectoryName(Path.GetFullPath(destinationPath))!;
        Directory.CreateDirectory(directory);

        // ResponseHeadersRead returns once the headers arrive. The body is then streamed instead
        // of buffered, and its length is known before any byte is written.
        using var response = await httpClient
            .GetAsync(manifest.PackageUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // Content-Length is preferred, then a positive manifest Size. With neither, progress
        // reports no total and the space check asks for 0 bytes, so it always passes.
        var total = response.Content.Headers.ContentLength ?? (manifest.Size > 0 ? manifest.Size : null);
        EnsureFreeSpace(directory, total ?? 0);

        // Writing to the .part file means a failed or rejected download never leaves partial
        // content at destinationPath.
        var partPath = destinationPath + ".part";
        try
        {
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
            await using (var target = new FileStream(partPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
            {
                var buffer = new byte[81920];
                long downloaded = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                    // Hashing each chunk as it is written avoids a second pass over the file, and
                    // the checksum covers exactly the saved bytes.
                    hash.AppendData(buffer, 0, read);
                    downloaded += read;
                    progress?.Report(new DownloadProgress(downloaded, total));
                }
            }

            // Convert.ToHexString yields upper-case hex, hence the case-insensitive comparison
            // against the trimmed feed value.
            var actual = Convert.ToHexString(hash.GetHashAndReset());
            if (!actual.Equals(manifest.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException($"The launcher update package checksum {actual} does not match {manifest.Sha256}.");
            }

            File.Move(partPath, destinationPath, overwrite: true);
        }
        catch
        {
            // Any failure, including cancellation and a checksum mismatch, removes the .part file
            // before rethrowing. File.Delete does nothing if the file was never created.
            File.Delete(partPath);
            throw;
        }
    }

    private static void EnsureFreeSpace(string directory, long requiredBytes)
    {
        long available;
        try
        {
            available = new DriveInfo(directory).AvailableFreeSpace;
        }
        catch (Exception exception) when (exception is ArgumentException or IOException or UnauthorizedAccessException)
        {
            // The drive cannot be queried (for example a network path); the write itself still
            // fails with a disk-full error if space runs out.
            return;
        }

        if (available < requiredBytes)
        {
            throw new IOException(
                $"The launcher update needs {requiredBytes} bytes but only {available} are free in {directory}.",
                DiskFullHResult);
        }
    }
}
