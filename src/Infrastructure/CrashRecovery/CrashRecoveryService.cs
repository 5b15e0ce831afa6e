/*
 * Finds the newest crash report of an instance, classifies it by text markers and names a
 * suspected mod jar, then offers recovery actions built on that analysis. GetStateAsync and
 * DisableSuspectedModAsync each rerun AnalyzeLatestReport. The report id, derived from the
 * report's path, ties the two together: a disable goes ahead only when the caller's id matches the
 * current latest report. Disabling one suspect and enabling safe mode both go through
 * DisableJarsAsync, which renames jars and updates installed-mods.json. Backups are listed and
 * restored through the injected backup service, and diagnostics are zipped from the same report
 * and log files.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using NovaLauncher.Application.Interfaces;
using NovaLauncher.Application.Models;
using NovaLauncher.Domain.Entities;
using NovaLauncher.Infrastructure.Files;

namespace NovaLauncher.Infrastructure.CrashRecovery;

/// <summary>
/// Reads the newest crash report of an instance ({GameDirectory}/crash-reports/*.txt or a JVM
/// hs_err_pid*.log in the game folder) and offers the recovery actions. A report counts as
/// resolved when logs/latest.log is newer than the report and records no crash, i.e. the game
/// has run once since without crashing. Mods are disabled by renaming x.jar to x.jar.disabled.
/// </summary>
public sealed partial class CrashRecoveryService(IInstanceBackupService backupService) : ICrashRecoveryService
{
    /// <summary>
    /// Appended to a jar's name to disable it, so sodium.jar becomes sodium.jar.disabled. Normalize
    /// and JarDisplayName strip it again when matching or naming jars.
    /// </summary>
    private const string DisabledSuffix = ".disabled";
    /// <summary>
    /// Stored in the instance folder, the parent of the game directory, not in the game directory
    /// itself.
    /// </summary>
    private const string SafeModeFileName = "safe-mode.json";

    /// <summary>
    /// Checked in order against the report text before its system details; the first match gives the summary.
    /// </summary>
    private static readonly (string Summary, string[] Markers)[] Classifications =
    [
        ("The JVM spent too much time collecting garbage. Lower Xms, increase Xmx carefully, or reduce heavy mods/resource packs.", ["GC overhead limit exceeded"]),
        ("Minecraft ran out of memory. Increase allocated RAM or reduce heavy mods/resource packs.", ["java.lang.OutOfMemoryError", "insufficient memory for the Java Runtime Environment"]),
        ("A mixin failed to apply. This usually indicates an incompatible mod or loader version.", ["MixinApplyError", "MixinTransformerError", "InvalidMixinException", "Mixin apply failed", "Mixin apply for mod"]),
        ("A mod failed during loading. Check the named mod, its dependencies, and the Minecraft/loader version.", ["ModLoadingException", "ModResolutionException", "LoadingFailedException", "Could not execute entrypoint", "Incompatible mods found", "Failed to load mod"]),
        ("A mod or loader library is incompatible with this Minecraft or Java version.", ["IncompatibleClassChangeError", "NoSuchMethodError", "NoSuchFieldError", "AbstractMethodError", "UnsupportedClassVersionError"]),
        ("A required class was missing. Check required mod dependencies and loader compatibility.", ["NoClassDefFoundError"]),
        ("A required class could not be loaded. Check mod dependencies and Minecraft version compatibility.", ["ClassNotFoundException"]),
        ("Minecraft could not download a required file. Check network connectivity and repair the instance.", ["Failed to download", "UnknownHostException", "Could not download"]),
        ("A graphics/OpenGL error was detected. Check GPU drivers, shader packs, and resource packs.", ["GLFW error", "OpenGL", "org.lwjgl.opengl", "Pixel format not accelerated", "nvoglv", "atio6axx", "ig9icd", "ig7icd"]),
        ("The JVM crashed natively. Check GPU drivers, Java version, and native libraries.", ["EXCEPTION_ACCESS_VIOLATION", "SIGSEGV", "A fatal error has been detected by the Java Runtime Environment"]),
    ];

    /// <summary>
    /// Used when no classification marker is found; a clue line may still be appended to it.
    /// </summary>
    private const string GenericSummary = "Minecraft generated a crash report. Review the crash file for the full stack trace.";

    /// <summary>
    /// If latest.log contains any of these, the report stays unresolved even when the log is newer
    /// than it.
    /// </summary>
    private static readonly string[] CrashLogMarkers = ["Game crashed", "Crash report saved to", "A fatal error has been detected"];

    /// <summary>
    /// Analysis runs on the thread pool because it reads files synchronously. The backup count is
    /// returned whether or not a report exists.
    /// </summary>
    public async Task<CrashRecoveryState> GetStateAsync(
        MinecraftInstance instance,
        CancellationToken cancellationToken = default)
    {
        // The token only prevents the work from starting; once it is running, the analysis does
        // not observe it.
        var report = await Task.Run(() => AnalyzeLatestReport(instance), cancellationToken).ConfigureAwait(false);
        var backups = await backupService.GetManagedBackupsAsync(instance.Id, cancellationToken).ConfigureAwait(false);
        if (report is null)
        {
            return new CrashRecoveryState(null, null, false, backups.Count);
        }

        // SuspectName is set whenever SuspectPath is, because FindSuspect falls back to the jar's
        // display name.
        var suspect = report.SuspectPath is null ? null : new SuspectedModInfo(report.SuspectName!, Path.GetFileName(report.SuspectPath));
        // Disabling is offered only for an unresolved report whose suspect is still an enabled
        // .jar on disk. A suspect already named x.jar.disabled gives false.
        var canDisable = report.SuspectPath is not null && !report.Info.IsResolved && IsEnabledJar(report.SuspectPath) && File.Exists(report.SuspectPath);
        return new CrashRecoveryState(report.Info, suspect, canDisable, backups.Count);
    }

    public async Task<CrashRecoveryResult> DisableSuspectedModAsync(
        MinecraftInstance instance,
        Guid reportId,
        CancellationToken cancellationToken = default)
    {
        var report = await Task.Run(() => AnalyzeLatestReport(instance), cancellationToken).ConfigureAwait(false);
        // The id comes from the report's relative path, so a different latest report file gives a
        // different id and this throws instead of disabling a mod named by another crash.
        if (report is null || report.Info.Id != reportId)
        {
            throw new InvalidOperationException("The crash report has changed. Refresh crash recovery and try again.");
        }

        // This check does not look at IsResolved. It requires only that the suspect is an enabled
        // jar that still exists.
        if (report.SuspectPath is null || !IsEnabledJar(report.SuspectPath) || !File.Exists(report.SuspectPath))
        {
            throw new InvalidOperationException("The crash report names no enabled mod that could be disabled.");
        }

        var fileName = Path.GetFileName(report.SuspectPath);
        await DisableJarsAsync(instance, [report.SuspectPath], cancellationToken).ConfigureAwait(false);
        return new CrashRecoveryResult("disable-suspected-mod", 1, null, $"Disabled {report.SuspectName} ({fileName}).");
    }

    /// <summary>
    /// Disables every enabled mod jar and records them in {instance folder}/safe-mode.json. With no
    /// enabled jar left, safe mode is already active and nothing changes.
    /// </summary>
    public async Task<CrashRecoveryResult> EnableSafeModeAsync(
        MinecraftInstance instance,
        CancellationToken cancellationToken = default)
    {
        // The pattern *.jar selects enabled jars only; jars already disabled end in .disabled and
        // are left alone.
        var modsDirectory = Path.Combine(RequireGameDirectory(instance), "mods");
        var jars = Directory.Exists(modsDirectory) ? Directory.GetFiles(modsDirectory, "*.jar") : [];
        // Returning here leaves safe-mode.json untouched.
        if (jars.Length == 0)
        {
            return new CrashRecoveryResult("safe-mode", 0, null, "Safe mode is already active.");
        }

        var store = new JsonFileStore<SafeModeRecord>(Path.Combine(GetInstanceFolder(instance), SafeModeFileName));
        // The existing record is read first, so repeated runs add to its list instead of replacing
        // it.
        var record = await store.ReadAsync(cancellationToken).ConfigureAwait(false) ?? new SafeModeRecord();
        // Jars are renamed before the record is written. The write uses CancellationToken.None, so
        // the record is not lost after files were already renamed.
        await DisableJarsAsync(instance, jars, cancellationToken).ConfigureAwait(false);
        record.EnabledAt = DateTimeOffset.UtcNow;
        // Union removes duplicates case-insensitively: an existing [a.jar] plus new [A.jar, b.jar]
        // gives [a.jar, b.jar]. EnabledAt is overwritten with the time of each run.
        record.DisabledFiles = record.DisabledFiles.Union(jars.Select(jar => Path.GetFileName(jar)), StringComparer.OrdinalIgnoreCase).ToList();
        await store.WriteAsync(record, CancellationToken.None).ConfigureAwait(false);
        return new CrashRecoveryResult("safe-mode", jars.Length, null, $"Safe mode enabled: {jars.Length} mod(s) disabled.");
    }

    public async Task<CrashRecoveryResult> RestoreLatestBackupAsync(
        MinecraftInstance instance,
        CancellationToken cancellationToken = default)
    {
        var backups = await backupService.GetManagedBackupsAsync(instance.Id, cancellationToken).ConfigureAwait(false);
        // Chooses the newest backup by CreatedAt. With no backups this throws before the backup
        // service is asked to restore anything.
        var latest = backups.OrderByDescending(backup => backup.CreatedAt).FirstOrDefault()
            ?? throw new InvalidOperationException("This instance has no backup to restore.");
        await backupService.RestoreManagedBackupAsync(latest, instance, cancellationToken).ConfigureAwait(false);
        // The time is shown in local time, using the current culture's short date and time
        // pattern.
        return new CrashRecoveryResult("restore-latest-backup", 0, null, $"Restored the backup from {latest.CreatedAt.LocalDateTime:g}.");
    }

    /// <summary>
    /// Zips the latest report, logs/latest.log, the mod list and a summary of the instance.
    /// </summary>
    public Task<CrashRecoveryResult> ExportDiagnosticsAsync(
        MinecraftInstance instance,
        string outputPath,
        CancellationToken cancellationToken = default) =>
        Task.Run(() =>
        {
            // The game directory is checked before the output path, so an instance without one
            // fails first.
            var gameDirectory = RequireGameDirectory(instance);
            if (string.IsNullOrWhiteSpace(outputPath))
            {
                throw new ArgumentException("Choose where to save the diagnostics zip.");
            }

            var fullPath = Path.GetFullPath(outputPath);
            Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
            // The zip is built at <output>.tmp and moved over the chosen path only once it is
            // complete, so an existing file there is replaced only by a finished archive.
            // File.Delete in finally removes a leftover temporary file, and does nothing when the
            // move has already taken it.
            var temporaryPath = fullPath + ".tmp";
            try
            {
                // The archive writes its central directory when disposed, so it must be closed by
                // this using block before the file is moved.
                using (var archive = ZipFile.Open(temporaryPath, ZipArchiveMode.Create))
                {
                    if (FindLatestReport(gameDirectory) is { } report)
                    {
                        // An hs_err log from the game folder is also stored under crash-reports/
                        // in the zip, with its own file name.
                        AddText(archive, "crash-reports/" + report.Name, ReadShared(report.FullName));
                    }

                    var latestLog = Path.Combine(gameDirectory, "logs", "latest.log");
                    if (File.Exists(latestLog))
                    {
                        AddText(archive, "logs/latest.log", ReadShared(latestLog));
                    }

                    // Cancellation is checked only here, between the log files and the mods list;
                    // after this the export runs to the end.
                    cancellationToken.ThrowIfCancellationRequested();
                    var modsDirectory = Path.Combine(gameDirectory, "mods");
                    // Each line holds a status padded to eight characters, then the size
                    // right-aligned in twelve characters with the current culture's group
                    // separators, then the file name. Enabled and disabled jars are both listed,
                    // sorted case-insensitively.
                    var mods = Directory.Exists(modsDirectory)
                        ? Directory.GetFiles(modsDirectory)
                            .Where(IsModJar)
                            .Order(StringComparer.OrdinalIgnoreCase)
                            .Select(path => $"{(IsEnabledJar(path) ? "enabled " : "disabled")}  {new FileInfo(path).Length,12:N0}  {Path.GetFileName(path)}")
                        : [];
                    AddText(archive, "mods.txt", string.Join(Environment.NewLine, mods));
                    // A fixed set of instance fields plus the OS, the .NET runtime description and
                    // the UTC export time, written as indented JSON; the loader type is stored as
                    // its enum name.
                    AddText(archive, "instance.json", JsonSerializer.Serialize(new
                    {
                        instance.Id,
                        instance.Name,
                        instance.MinecraftVersion,
                        LoaderType = instance.LoaderType.ToString(),
                        instance.LoaderVersion,
                        instance.JavaRuntimeId,
                        instance.LastPlayedAt,
                        Os = Environment.OSVersion.VersionString,
                        Runtime = System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription,
                        ExportedAt = DateTimeOffset.UtcNow
                    }, new JsonSerializerOptions { WriteIndented = true }));
                }

                File.Move(temporaryPath, fullPath, overwrite: true);
            }
            finally
            {
                File.Delete(temporaryPath);
            }

            return new CrashRecoveryResult("export-diagnostics", 0, fullPath, $"Diagnostics saved to {fullPath}.");
        }, cancellationToken);

    private static AnalyzedReport? AnalyzeLatestReport(MinecraftInstance instance)
    {
        var gameDirectory = RequireGameDirectory(instance);
        if (FindLatestReport(gameDirectory) is not { } file)
        {
            return null;
        }

        var text = ReadShared(file.FullName);
        // Minecraft reports end with system details (GL strings, the mod list) that would match
        // every marker; only the part before them is read.
        var detailsStart = text.IndexOf("-- System Details --", StringComparison.Ordinal);
        // Text without the details marker, whatever its kind, is searched whole.
        var body = detailsStart >= 0 ? text[..detailsStart] : text;
        var summary = GenericSummary;
        string? clue = null;
        // Entries are tried in array order and the first with any matching marker wins, so the
        // order settles overlaps. A report containing java.lang.OutOfMemoryError: GC overhead
        // limit exceeded gets the GC summary, and NoClassDefFoundError is caught before the
        // ClassNotFoundException entry.
        foreach (var (candidate, markers) in Classifications)
        {
            var marker = markers.FirstOrDefault(item => body.Contains(item, StringComparison.OrdinalIgnoreCase));
            if (marker is not null)
            {
                summary = candidate;
                // Within an entry, the first listed marker that occurs picks the clue: the first
                // trimmed line of the body that contains it.
                clue = FirstLineWith(body, marker);
                break;
            }
        }

        // With no clue from a classification, the first line that starts with a dotted name ending
        // in Exception or Error is used, such as java.lang.IllegalStateException: boom. Indented
        // at-frames and Caused by: lines do not start that way.
        clue ??= ExceptionLine().Match(body) is { Success: true } exception ? exception.Value : null;
        if (clue is not null)
        {
            // A clue longer than 200 characters is cut to 200 and followed by "..."; a body with
            // no clue keeps the bare summary.
            summary += " First clue: " + (clue.Length > 200 ? clue[..200] + "..." : clue);
        }

        // MD5 yields exactly 16 bytes, the size of a Guid, so each report path maps to the same id
        // on every call. The path is made relative, lowercased and given forward slashes first, so
        // crash-reports\Crash.txt and crash-reports/crash.txt give the same id.
        var id = new Guid(MD5.HashData(Encoding.UTF8.GetBytes(Path.GetRelativePath(gameDirectory, file.FullName).Replace('\\', '/').ToLowerInvariant())));
        // Only the body before the system details is searched for a suspect.
        var (suspectPath, suspectName) = FindSuspect(body, Path.Combine(gameDirectory, "mods"));
        return new AnalyzedReport(new CrashReportInfo(id, summary, IsResolved(gameDirectory, file)), suspectPath, suspectName);
    }

    private static FileInfo? FindLatestReport(string gameDirectory)
    {
        var reportsDirectory = Path.Combine(gameDirectory, "crash-reports");
        var reports = Directory.Exists(reportsDirectory) ? Directory.GetFiles(reportsDirectory, "*.txt") : [];
        var nativeLogs = Directory.Exists(gameDirectory) ? Directory.GetFiles(gameDirectory, "hs_err_pid*.log") : [];
        return reports.Concat(nativeLogs)
            .Select(path => new FileInfo(path))
            .OrderByDescending(file => file.LastWriteTimeUtc)
            .FirstOrDefault();
    }

    private static bool IsResolved(string gameDirectory, FileInfo report)
    {
        var latestLog = new FileInfo(Path.Combine(gameDirectory, "logs", "latest.log"));
        // The log must be strictly newer than the report; equal times, or no log at all, count as
        // unresolved.
        if (!latestLog.Exists || latestLog.LastWriteTimeUtc <= report.LastWriteTimeUtc)
        {
            return false;
        }

        var log = ReadShared(latestLog.FullName);
        // The whole log is read and searched case-insensitively for any crash marker.
        return !CrashLogMarkers.Any(marker => log.Contains(marker, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Names the report gives for the culprit ("Mod File:" paths, the "Suspected Mod(s):" block,
    /// TRANSFORMER/modid@ stack frames, modid.mixins.json) matched against the jars in mods.
    /// </summary>
    private static (string? Path, string? Name) FindSuspect(string body, string modsDirectory)
    {
        // Without a mods folder there is nothing to match, so there is no suspect.
        if (!Directory.Exists(modsDirectory))
        {
            return (null, null);
        }

        // Disabled jars are included, so the suspect can be a mod that is already disabled;
        // GetStateAsync then reports it but offers no disable.
        var jars = Directory.GetFiles(modsDirectory).Where(IsModJar).ToList();
        var candidates = new List<(string Key, string? Name, bool IsFileName)>();
        // Candidates are collected in priority order: Mod File paths, then Suspected Mods entries,
        // then TRANSFORMER frames, then mixin config names. The first candidate that matches any
        // jar wins.
        foreach (Match match in ModFileLine().Matches(body))
        {
            // Backslashes become slashes, so GetFileName takes the last segment on any OS:
            // C:\mods\x.jar gives x.jar. These keys must equal a jar name after Normalize.
            candidates.Add((Path.GetFileName(match.Groups[1].Value.Trim().Replace('\\', '/')), null, true));
        }

        foreach (Match block in SuspectedModBlock().Matches(body))
        {
            foreach (Match entry in SuspectedModEntry().Matches(block.Value))
            {
                // Each entry adds its id first and its display name second, and both keys carry
                // the display name. For Sodium (sodium) the keys are sodium and then Sodium.
                candidates.Add((entry.Groups["id"].Value, entry.Groups["name"].Value.Trim(), false));
                candidates.Add((entry.Groups["name"].Value, entry.Groups["name"].Value.Trim(), false));
            }
        }

        candidates.AddRange(TransformerFrame().Matches(body).Select(match => (match.Groups[1].Value, (string?)null, false)));
        candidates.AddRange(MixinConfig().Matches(body).Select(match => (match.Groups[1].Value, (string?)null, false)));

        foreach (var (key, name, isFileName) in candidates)
        {
            var normalizedKey = Normalize(key);
            // Keys shorter than three characters after Normalize are skipped, so very short ids
            // never reach the substring match below.
            if (normalizedKey.Length < 3)
            {
                continue;
            }

            // File-name keys need an exact normalized match. Other keys try a prefix match over
            // all jars before any substring match: the key sodium finds sodium-fabric-0.5.8.jar
            // because sodiumfabric058 starts with it.
            var jar = isFileName
                ? jars.FirstOrDefault(path => Normalize(Path.GetFileName(path)) == normalizedKey)
                : jars.FirstOrDefault(path => Normalize(Path.GetFileName(path)).StartsWith(normalizedKey, StringComparison.Ordinal))
                  ?? jars.FirstOrDefault(path => Normalize(Path.GetFileName(path)).Contains(normalizedKey, StringComparison.Ordinal));
            if (jar is not null)
            {
                // A blank name, as for file-name, transformer and mixin keys, falls back to the
                // jar's display name.
                return (jar, string.IsNullOrWhiteSpace(name) ? JarDisplayName(jar) : name);
            }
        }

        return (null, null);
    }

    /// <summary>
    /// Lowercases the value, strips one .disabled and then one .jar, and keeps only letters and
    /// digits: Sodium-Fabric-0.5.8.jar.disabled becomes sodiumfabric058.
    /// </summary>
    private static string Normalize(string value)
    {
        var lower = value.ToLowerInvariant();
        lower = lower.EndsWith(DisabledSuffix, StringComparison.Ordinal) ? lower[..^DisabledSuffix.Length] : lower;
        lower = lower.EndsWith(".jar", StringComparison.Ordinal) ? lower[..^4] : lower;
        return new string(lower.Where(char.IsLetterOrDigit).ToArray());
    }

    /// <summary>
    /// Strips .disabled and then the extension: sodium-0.5.jar.disabled gives sodium-0.5.
    /// </summary>
    private static string JarDisplayName(string path)
    {
        var name = Path.GetFileName(path);
        name = name.EndsWith(DisabledSuffix, StringComparison.OrdinalIgnoreCase) ? name[..^DisabledSuffix.Length] : name;
        return Path.GetFileNameWithoutExtension(name);
    }

    /// <summary>
    /// A name ending in .jar.disabled ends in .disabled, so it does not count as enabled.
    /// </summary>
    private static bool IsEnabledJar(string path) => path.EndsWith(".jar", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Matches any jar, enabled or with the disabled suffix; other files in mods are ignored.
    /// </summary>
    private static bool IsModJar(string path) => IsEnabledJar(path) || path.EndsWith(".jar" + DisabledSuffix, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Renames each jar to .jar.disabled and updates the instance's installed-mods.json records
    /// of those files, so the mods list shows them as disabled.
    /// </summary>
    private static async Task DisableJarsAsync(
        MinecraftInstance instance,
        IReadOnlyList<string> jars,
        CancellationToken cancellationToken)
    {
        // Keys are full paths compared case-insensitively, so records that store the same path in
        // another form or casing still match.
        var renamed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var jar in jars)
        {
            var target = jar + DisabledSuffix;
            // overwrite: true replaces an existing x.jar.disabled left over from an earlier
            // disable.
            File.Move(jar, target, overwrite: true);
            renamed[Path.GetFullPath(jar)] = target;
        }

        var store = new JsonFileStore<List<InstalledMod>>(Path.Combine(GetInstanceFolder(instance), "installed-mods.json"));
        var mods = await store.ReadAsync(cancellationToken).ConfigureAwait(false);
        var changed = false;
        foreach (var mod in mods ?? [])
        {
            // A record without a FilePath is located as mods/FileName under the game directory.
            var path = string.IsNullOrWhiteSpace(mod.FilePath) ? Path.Combine(instance.GameDirectory, "mods", mod.FileName) : mod.FilePath;
            // Records with neither a path nor a name are skipped. A matching record gets the new
            // .disabled path and is marked disabled.
            if (!string.IsNullOrWhiteSpace(mod.FilePath + mod.FileName) && renamed.TryGetValue(Path.GetFullPath(path), out var target))
            {
                mod.FilePath = target;
                mod.IsEnabled = false;
                changed = true;
            }
        }

        // The file is rewritten only when a record changed, and without the caller's token, so it
        // cannot fall behind the renames. mods is non-null here, since changed is set only inside
        // the loop.
        if (changed)
        {
            await store.WriteAsync(mods!, CancellationToken.None).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Splitting on \n and trimming also removes a trailing \r left by Windows line endings.
    /// </summary>
    private static string? FirstLineWith(string text, string marker) =>
        text.Split('\n').Select(line => line.Trim()).FirstOrDefault(line => line.Contains(marker, StringComparison.OrdinalIgnoreCase));

    private static string ReadShared(string path)
    {
        // The game may still hold its log open.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // StreamReader detects a byte order mark and otherwise reads UTF-8.
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    private static void AddText(ZipArchive archive, string entryName, string text)
    {
        // Writes UTF-8 without a byte order mark; disposing the writer flushes and closes the
        // entry stream.
        using var writer = new StreamWriter(archive.CreateEntry(entryName, CompressionLevel.Optimal).Open(), new UTF8Encoding(false));
        writer.Write(text);
    }

    /// <summary>
    /// A null instance throws ArgumentNullException, and a blank GameDirectory throws
    /// InvalidOperationException naming the instance.
    /// </summary>
    private static string RequireGameDirectory(MinecraftInstance instance)
    {
        ArgumentNullException.ThrowIfNull(instance);
        return string.IsNullOrWhiteSpace(instance.GameDirectory)
            ? throw new InvalidOperationException($"The instance '{instance.Name}' has no game directory.")
            : instance.GameDirectory;
    }

    /// <summary>
    /// Returns the parent of the full game path, so instances/a/minecraft gives instances/a;
    /// safe-mode.json and installed-mods.json live there.
    /// </summary>
    private static string GetInstanceFolder(MinecraftInstance instance) =>
        Path.GetDirectoryName(Path.GetFullPath(RequireGameDirectory(instance)))!;

    /// <summary>
    /// Matches a whole line such as Mod File: /path/to/mods/x.jar and captures the path, which must
    /// end in .jar.
    /// </summary>
    [GeneratedRegex(@"^\s*Mod File:\s*(.+\.jar)\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase)]
    private static partial Regex ModFileLine();

    /// <summary>
    /// Matches a Suspected Mod(s): header line plus the following lines that start with a space or
    /// tab; the block ends at the first line that is not indented.
    /// </summary>
    [GeneratedRegex(@"Suspected Mods?:[^\n]*\n(?:[ \t]+[^\n]*\n?)*", RegexOptions.IgnoreCase)]
    private static partial Regex SuspectedModBlock();

    /// <summary>
    /// Matches lines of the form Name (id), such as Sodium (sodium), capturing the name and the id.
    /// The id may contain word characters, dots and hyphens.
    /// </summary>
    [GeneratedRegex(@"^[ \t]*(?<name>[^\s(][^(\r\n]*?)\s*\((?<id>[\w.-]+)\)", RegexOptions.Multiline)]
    private static partial Regex SuspectedModEntry();

    [GeneratedRegex(@"TRANSFORMER/([a-z0-9_.-]+)@", RegexOptions.IgnoreCase)]
    private static partial Regex TransformerFrame();

    /// <summary>
    /// Captures the name before an optional .client or .common and .mixins.json, so
    /// sodium.mixins.json and sodium.client.mixins.json both give sodium.
    /// </summary>
    [GeneratedRegex(@"([a-z0-9_-]+)(?:\.client|\.common)?\.mixins\.json", RegexOptions.IgnoreCase)]
    private static partial Regex MixinConfig();

    /// <summary>
    /// The dotted name must start the line and run without spaces into Exception or Error, followed
    /// by a word boundary.
    /// </summary>
    [GeneratedRegex(@"^[\w.$]+(?:Exception|Error)\b[^\r\n]*", RegexOptions.Multiline)]
    private static partial Regex ExceptionLine();

    /// <summary>
    /// Path and name are either both null or both set, as FindSuspect returns them.
    /// </summary>
    private sealed record AnalyzedReport(CrashReportInfo Info, string? SuspectPath, string? SuspectName);

    /// <summary>
    /// Persisted as safe-mode.json. DisabledFiles holds the original .jar file names, without the
    /// .disabled suffix.
    /// </summary>
    private sealed class SafeModeRecord
    {
        public DateTimeOffset EnabledAt { get; set; }

        public List<string> DisabledFiles { get; set; } = [];
    }
}
