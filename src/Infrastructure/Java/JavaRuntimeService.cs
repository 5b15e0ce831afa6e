/*
 * Builds the list of Java runtimes available to the launcher and persists it as JSON in the config
 * folder. FindCandidates gathers java executables from JAVA_HOME, the launcher's shared java
 * folder, platform install folders and PATH, deduplicated by their resolved real path. DetectAsync
 * reads each one's version, from the runtime's release file or by running it with -version, and
 * builds the entries. Ids and the default flag carry over from the stored list by matching
 * executable path, so a runtime keeps its id across detections. GetAllAsync serves the stored list
 * and runs detection only when that list is missing or empty.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using NovaLauncher.Application.Interfaces;
using NovaLauncher.Domain.Entities;
using NovaLauncher.Infrastructure.Files;

namespace NovaLauncher.Infrastructure.Java;

/// <summary>
/// Finds the Java runtimes installed on this machine (JAVA_HOME, PATH, the usual install folders
/// and the launcher's own runtimes in the shared folder) and keeps the list it found, with stable
/// ids, in java-runtimes.json.
/// </summary>
public sealed partial class JavaRuntimeService : IJavaRuntimeService, IJavaRuntimeRepository
{
    private static readonly string JavaExecutable = OperatingSystem.IsWindows() ? "java.exe" : "java";
    /// <summary>
    /// Subfolder names searched under both Program Files folders on Windows; each child folder of
    /// these is treated as a possible runtime home.
    /// </summary>
    private static readonly string[] WindowsVendorFolders = ["Java", "Eclipse Adoptium", "Eclipse Foundation", "Microsoft", "Zulu", "BellSoft", "Amazon Corretto", "Semeru"];

    private readonly IAppDataService _appDataService;
    private readonly JsonFileStore<List<JavaRuntime>> _store;

    public JavaRuntimeService(IAppDataService appDataService)
    {
        _appDataService = appDataService;
        // The store file lives in the config folder, while runtimes the launcher installs itself
        // are looked for under the shared folder (see DetectAsync).
        _store = new JsonFileStore<List<JavaRuntime>>(Path.Combine(appDataService.Paths.ConfigDirectory, "java-runtimes.json"));
    }

    public async Task<IReadOnlyList<JavaRuntime>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        var known = await _store.ReadAsync(cancellationToken).ConfigureAwait(false);
        // A null or empty stored list triggers a full detection, which also writes the store, so
        // later calls read the file instead of scanning again.
        return known is { Count: > 0 } ? known : await DetectAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<JavaRuntime>> DetectAsync(CancellationToken cancellationToken = default)
    {
        // Read only to carry ids and the default flag over; runtimes not found again are dropped
        // because the store is overwritten with the new list below.
        var known = await _store.ReadAsync(cancellationToken).ConfigureAwait(false) ?? [];
        var managedRoot = Path.Combine(_appDataService.Paths.SharedDirectory, "java");
        var runtimes = new List<JavaRuntime>();
        // FindCandidates is lazy, so the file system is scanned as the loop advances, one
        // executable at a time.
        foreach (var javaPath in FindCandidates(managedRoot))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var version = await ReadVersionAsync(javaPath, cancellationToken).ConfigureAwait(false);
            // A candidate whose version can't be read is left out entirely.
            if (version is null)
            {
                continue;
            }

            // Two levels up from the executable is the runtime home, e.g. /usr/lib/jvm/x/bin/java
            // gives /usr/lib/jvm/x, where the release file is read.
            var home = Path.GetDirectoryName(Path.GetDirectoryName(javaPath))!;
            var previous = known.FirstOrDefault(runtime => SamePath(runtime.JavaPath, javaPath));
            // Name prefers the release file's IMPLEMENTOR followed by the version, else the home
            // folder name; IsManaged is a case-insensitive prefix test against the shared java
            // folder.
            runtimes.Add(new JavaRuntime
            {
                Id = previous?.Id ?? Guid.NewGuid(),
                Name = ReadReleaseValue(home, "IMPLEMENTOR") is { } vendor ? $"{vendor} {version}" : Path.GetFileName(home),
                Version = version,
                MajorVersion = ParseMajorVersion(version),
                JavaPath = javaPath,
                IsManaged = javaPath.StartsWith(managedRoot, StringComparison.OrdinalIgnoreCase),
                IsDefault = previous?.IsDefault == true
            });
        }

        // One runtime is the default: the one marked before if it is still there, else the newest.
        if (!runtimes.Any(runtime => runtime.IsDefault) && runtimes.Count > 0)
        {
            // MaxBy keeps the first runtime with the highest major version, so with two Java 21
            // runtimes the one detected earlier becomes the default.
            runtimes.MaxBy(runtime => runtime.MajorVersion)!.IsDefault = true;
        }

        // Newest major version first, so callers that take the first entry get the newest runtime.
        var ordered = runtimes.OrderByDescending(runtime => runtime.MajorVersion).ToList();
        await _store.WriteAsync(ordered, cancellationToken).ConfigureAwait(false);
        return ordered;
    }

    private static IEnumerable<string> FindCandidates(string managedRoot)
    {
        var homes = new List<string>();
        // An empty JAVA_HOME is ignored; JAVA_HOME is searched first so its runtime is yielded
        // before any duplicate found elsewhere.
        if (Environment.GetEnvironmentVariable("JAVA_HOME") is { Length: > 0 } javaHome)
        {
            homes.Add(javaHome);
        }

        homes.AddRange(ChildFolders(managedRoot));
        if (OperatingSystem.IsWindows())
        {
            foreach (var programFiles in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) })
            {
                foreach (var vendor in WindowsVendorFolders)
                {
                    homes.AddRange(ChildFolders(Path.Combine(programFiles, vendor)));
                }
            }
        }
        else
        {
            homes.AddRange(ChildFolders("/usr/lib/jvm"));
        }

        // Every home is turned into its bin/java path whether or not it exists; missing files are
        // filtered out in the loop below.
        var executables = homes.Select(home => Path.Combine(home, "bin", JavaExecutable)).ToList();
        var pathVariable = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
        // Each PATH folder is probed for the executable too; empty segments from doubled
        // separators are dropped.
        executables.AddRange(pathVariable.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries).Select(folder => Path.Combine(folder, JavaExecutable)));

        // Paths are compared case-insensitively only on Windows, matching its file system.
        var seen = new HashSet<string>(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
        foreach (var executable in executables)
        {
            if (!File.Exists(executable))
            {
                continue;
            }

            // PATH entries are often links into a runtime's bin folder; the real file is kept.
            var resolved = new FileInfo(executable).ResolveLinkTarget(returnFinalTarget: true)?.FullName ?? Path.GetFullPath(executable);
            // The first occurrence of a resolved path wins, so a PATH link pointing into JAVA_HOME
            // adds nothing new.
            if (seen.Add(resolved))
            {
                yield return resolved;
            }
        }
    }

    private static IEnumerable<string> ChildFolders(string folder) =>
        Directory.Exists(folder) ? Directory.EnumerateDirectories(folder) : [];

    private static async Task<string?> ReadVersionAsync(string javaPath, CancellationToken cancellationToken)
    {
        var home = Path.GetDirectoryName(Path.GetDirectoryName(javaPath))!;
        // The release file's JAVA_VERSION is used when present, which avoids starting a process.
        if (ReadReleaseValue(home, "JAVA_VERSION") is { } releaseVersion)
        {
            return releaseVersion;
        }

        // No release file: ask the runtime itself, which prints e.g. 'version "1.8.0_392"'.
        try
        {
            using var process = Process.Start(new ProcessStartInfo(javaPath, "-version")
            {
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            });
            if (process is null)
            {
                return null;
            }

            // java -version writes its banner to standard error, so only that stream is read for
            // the version.
            var output = await process.StandardError.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
            var match = VersionPattern().Match(output);
            // The first quoted version is returned; output without one gives null, which makes
            // DetectAsync skip the candidate.
            return match.Success ? match.Groups[1].Value : null;
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or IOException)
        {
            // Reached when the executable can't be started or its streams fail; detection then
            // just skips this candidate instead of stopping.
            return null;
        }
    }

    private static string? ReadReleaseValue(string home, string key)
    {
        var releaseFile = Path.Combine(home, "release");
        if (!File.Exists(releaseFile))
        {
            return null;
        }

        foreach (var line in File.ReadLines(releaseFile))
        {
            // Only an exact "KEY=" prefix matches, so JAVA_VERSION does not match a
            // JAVA_VERSION_DATE line.
            if (line.StartsWith(key + "=", StringComparison.Ordinal))
            {
                // The value after '=' is trimmed of spaces and then quotes, so
                // JAVA_VERSION="17.0.9" gives 17.0.9; the first matching line wins.
                return line[(key.Length + 1)..].Trim().Trim('"');
            }
        }

        return null;
    }

    /// <summary>
    /// "1.8.0_392" is Java 8; from Java 9 on the first number is the major version.
    /// </summary>
    private static int ParseMajorVersion(string version)
    {
        // Splitting on '.', '_', '-' and '+' turns "1.8.0_392" into 1, 8, 0, 392 and "17.0.9+9"
        // into 17, 0, 9, 9.
        var parts = version.Split('.', '_', '-', '+');
        if (!int.TryParse(parts[0], out var first))
        {
            // A version not starting with a number gets major version 0, which sorts last.
            return 0;
        }

        // A leading 1 with a numeric second part yields that part (8 for 1.8.0_392); otherwise the
        // first number is returned (17 for 17.0.9).
        return first == 1 && parts.Length > 1 && int.TryParse(parts[1], out var second) ? second : first;
    }

    private static bool SamePath(string left, string right) =>
        string.Equals(left, right, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    [GeneratedRegex("version \"([^\"]+)\"")]
    private static partial Regex VersionPattern();
}
