/*
 * Carries out the play actions for the selected instance. Install and repair both call
 * GameInstallService.InstallAsync, with false and true respectively. Launching reuses an installed
 * version JSON or installs one, then fetches the account, takes an automatic world backup and
 * resolves a Java runtime, in that order. Next it builds the JVM and game argument list from the
 * version JSON and starts Java without waiting for it. A detached watcher task owns the process
 * and its log writer, disposes both at exit and then raises GameExited.
 */
using System.Diagnostics;
using System.Globalization;
using Microsoft.Extensions.Logging;
using NovaLauncher.Application.Interfaces;
using NovaLauncher.Application.Models;
using NovaLauncher.Domain.Entities;
using NovaLauncher.Domain.Enums;
using NovaLauncher.Domain.Launching;

namespace NovaLauncher.Infrastructure.Launching;

/// <summary>
/// Installs, repairs and starts the selected instance: the account from the authentication service,
/// an automatic world backup, the Java of the instance or of the version, and the version JSON's
/// arguments. The game's output goes to {GameDirectory}/logs/launcher-output.log.
/// </summary>
public sealed class PlayWorkflowService(
    IInstanceWorkflowService instanceWorkflowService,
    IAuthenticationService authenticationService,
    IInstanceBackupService backupService,
    IAppDataService appDataService,
    GameInstallService installService,
    ILogger<PlayWorkflowService> logger) : IPlayWorkflowService
{
    /// <summary>
    /// This reason is written on each automatic backup and later used to find those backups for
    /// pruning. Backups saved under a different reason string are never pruned.
    /// </summary>
    private const string AutomaticBackupReason = "automatic before launch";
    /// <summary>
    /// After a new automatic backup, only this many of the newest automatic backups are kept. With
    /// A, B and C from newest to oldest, C is deleted.
    /// </summary>
    private const int AutomaticBackupsKept = 2;
    /// <summary>
    /// Passed as the fixed heap limit -Xmx2048M.
    /// </summary>
    private const int MaxMemoryMegabytes = 2048;
    private const string LauncherName = "NovaLauncher";

    /// <summary>
    /// Raised by the watcher after the process has exited and been disposed; the await before it
    /// uses ConfigureAwait(false), so the handler is not posted to the caller's context. ExitCode
    /// stays -1 when waiting for the exit failed, and HasCrashReport is true only when a crash
    /// report from this run was found.
    /// </summary>
    public event EventHandler<(int ExitCode, bool HasCrashReport)>? GameExited;

    public async Task InstallSelectedAsync(
        IProgress<InstallProgress> progress,
        CancellationToken cancellationToken = default)
    {
        var instance = await GetSelectedAsync(cancellationToken).ConfigureAwait(false);
        // false is the only difference from RepairSelectedAsync, which passes true.
        await installService.InstallAsync(instance, false, progress, cancellationToken).ConfigureAwait(false);
    }

    public async Task RepairSelectedAsync(
        IProgress<InstallProgress> progress,
        CancellationToken cancellationToken = default)
    {
        var instance = await GetSelectedAsync(cancellationToken).ConfigureAwait(false);
        await installService.InstallAsync(instance, true, progress, cancellationToken).ConfigureAwait(false);
    }

    public async Task LaunchSelectedAsync(
        IProgress<LaunchProgress> progress,
        MinecraftLaunchOptions options,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);
        var instance = await GetSelectedAsync(cancellationToken).ConfigureAwait(false);
        // Only an instance marked Installed tries its existing version JSON. A null result, or any
        // other status, falls through to a full install.
        var version = instance.Status == InstanceStatus.Installed
            ? await installService.TryLoadInstalledAsync(instance, cancellationToken).ConfigureAwait(false)
            : null;
        if (version is null)
        {
            // Captured by the callback below, so one Installing report is sent per stage instead
            // of one per progress update. InlineProgress runs the callback synchronously, which
            // keeps lastStage from being read and written out of order.
            var lastStage = string.Empty;
            var installProgress = new InlineProgress<InstallProgress>(value =>
            {
                if (value.Stage != lastStage)
                {
                    lastStage = value.Stage;
                    progress.Report(new LaunchProgress("Installing", value.Stage + "..."));
                }
            });
            version = await installService.InstallAsync(instance, false, installProgress, cancellationToken).ConfigureAwait(false);
        }

        progress.Report(new LaunchProgress("Account", "Checking the account..."));
        // Fetched before the backup, so an account failure ends the launch before any backup work
        // is done.
        var account = await authenticationService.GetLaunchAccountAsync(options.AccountId, cancellationToken).ConfigureAwait(false);

        progress.Report(new LaunchProgress("Backup", "Backing up worlds..."));
        // Exceptions from the backup propagate, so a failed backup stops the launch before the
        // game starts.
        await BackUpWorldsAsync(instance, cancellationToken).ConfigureAwait(false);

        // The version's required Java major version is passed as a hint and may be null for
        // version JSONs that name none.
        var java = await installService.ResolveJavaAsync(instance, version.JavaVersion?.MajorVersion, cancellationToken).ConfigureAwait(false);
        var arguments = BuildArguments(instance, version, account, options);
        progress.Report(new LaunchProgress("Starting", $"Starting {instance.Name} with Java {java.Version}..."));
        // Returns once the process is running; the exit is handled by WatchAsync.
        StartGame(instance, java.JavaPath, arguments);

        // The game is already running at this point, so marking it as played ignores the caller's
        // cancellation.
        await instanceWorkflowService.MarkPlayedAsync(instance.Id, CancellationToken.None).ConfigureAwait(false);
        progress.Report(new LaunchProgress("Running", $"{instance.Name} is running."));
    }

    private async Task<MinecraftInstance> GetSelectedAsync(CancellationToken cancellationToken) =>
        await instanceWorkflowService.GetSelectedAsync(cancellationToken).ConfigureAwait(false)
        ?? throw new InvalidOperationException("Select an instance first.");

    /// <summary>
    /// Backs up the worlds and keeps only the newest automatic backups.
    /// </summary>
    private async Task BackUpWorldsAsync(MinecraftInstance instance, CancellationToken cancellationToken)
    {
        // A null result means no new backup was made. Pruning is skipped then, so the old
        // automatic backups are not thinned without a newer one replacing them.
        if (await backupService.CreateWorldBackupAsync(instance, AutomaticBackupReason, cancellationToken).ConfigureAwait(false) is null)
        {
            return;
        }

        // Only backups with the automatic reason are considered, so backups made for other reasons
        // are never deleted here.
        var oldBackups = (await backupService.GetManagedBackupsAsync(instance.Id, cancellationToken).ConfigureAwait(false))
            .Where(backup => backup.Reason == AutomaticBackupReason)
            .OrderByDescending(backup => backup.CreatedAt)
            .Skip(AutomaticBackupsKept);
        foreach (var backup in oldBackups)
        {
            try
            {
                // Only IOException is caught; any other exception from the delete propagates out
                // of BackUpWorldsAsync and ends the launch.
                File.Delete(backup.FilePath);
            }
            catch (IOException exception)
            {
                logger.LogWarning(exception, "The old backup {Backup} could not be deleted.", backup.FilePath);
            }
        }
    }

    private List<string> BuildArguments(
        MinecraftInstance instance,
        GameVersion version,
        MinecraftAccount account,
        MinecraftLaunchOptions options)
    {
        // Assets and libraries live in the shared directory, while the game directory belongs to
        // the instance.
        var shared = appDataService.Paths.SharedDirectory;
        var nativesDirectory = installService.GetNativesDirectory(version);
        // Created so the natives path handed to the JVM exists even before anything is extracted
        // into it.
        Directory.CreateDirectory(nativesDirectory);
        // An empty or blank server and an empty log path both turn the matching Quick Play
        // features off. A relative log path is resolved against the game directory, and an
        // absolute one is kept as given.
        var server = ParseServer(options.QuickPlayServer);
        var quickPlayLog = string.IsNullOrWhiteSpace(options.QuickPlayLogPath)
            ? null
            : Path.GetFullPath(Path.Combine(instance.GameDirectory, options.QuickPlayLogPath));
        // A version is treated as supporting Quick Play when any game argument has a rule that
        // names the is_quick_play_multiplayer feature.
        var supportsQuickPlay = version.Arguments?.Game.Any(argument =>
            argument.Rules?.Any(rule => rule.Features?.ContainsKey("is_quick_play_multiplayer") == true) == true) == true;
        // GameRules.Allows reads these flags when it matches argument rules; any feature not
        // listed here counts as false.
        var features = new Dictionary<string, bool>
        {
            ["has_quick_plays_support"] = supportsQuickPlay && quickPlayLog is not null,
            ["is_quick_play_multiplayer"] = supportsQuickPlay && server is not null
        };
        if (quickPlayLog is not null)
        {
            // The game writes the Quick Play log there, so its directory has to exist first.
            Directory.CreateDirectory(Path.GetDirectoryName(quickPlayLog)!);
        }

        // An empty token becomes "0", so the token arguments never receive an empty value.
        var accessToken = string.IsNullOrEmpty(account.AccessToken) ? "0" : account.AccessToken;
        // Placeholder values for ${name}. Names not listed here stay in the argument unchanged.
        var values = new Dictionary<string, string>
        {
            ["auth_player_name"] = account.Username,
            ["version_name"] = version.Id,
            ["game_directory"] = instance.GameDirectory,
            ["assets_root"] = Path.Combine(shared, "assets"),
            ["game_assets"] = Path.Combine(shared, "assets"),
            ["assets_index_name"] = version.AssetIndex?.Id ?? version.Assets ?? "legacy",
            ["auth_uuid"] = (account.MinecraftUuid ?? Guid.Empty.ToString()).Replace("-", string.Empty),
            ["auth_access_token"] = accessToken,
            ["auth_session"] = accessToken,
            ["auth_xuid"] = "0",
            ["clientid"] = "0",
            ["user_type"] = account.AccountType == AccountType.Offline ? "legacy" : "msa",
            ["user_properties"] = "{}",
            ["version_type"] = version.Type ?? "release",
            ["natives_directory"] = nativesDirectory,
            ["library_directory"] = Path.Combine(shared, "libraries"),
            ["classpath_separator"] = Path.PathSeparator.ToString(),
            ["classpath"] = string.Join(Path.PathSeparator, installService.GetClasspath(version)),
            ["launcher_name"] = LauncherName,
            ["launcher_version"] = typeof(PlayWorkflowService).Assembly.GetName().Version?.ToString(3) ?? "1.0.0",
            ["quickPlayPath"] = quickPlayLog ?? string.Empty,
            ["quickPlayMultiplayer"] = server is null ? string.Empty : $"{server.Value.Host}:{server.Value.Port}"
        };

        // The heap flag comes first, so it always precedes the main class whichever branch
        // follows.
        var arguments = new List<string> { $"-Xmx{MaxMemoryMegabytes}M" };
        // Checked before any process is started, so a version without a main class fails here.
        var mainClass = version.MainClass ?? throw new InvalidDataException($"The version {version.Id} names no main class.");
        // Order matters: everything before the main class goes to the JVM, and everything after it
        // goes to the game.
        if (version.Arguments is { } modern)
        {
            arguments.AddRange(Expand(modern.Jvm, features, values));
            arguments.Add(mainClass);
            arguments.AddRange(Expand(modern.Game, features, values));
        }
        else
        {
            // Older version JSONs carry only a game argument string, so the natives path, launcher
            // brand and classpath JVM options are built here.
            arguments.AddRange([
                "-Djava.library.path=" + nativesDirectory,
                "-Dminecraft.launcher.brand=" + values["launcher_name"],
                "-Dminecraft.launcher.version=" + values["launcher_version"],
                "-cp",
                values["classpath"],
                mainClass
            ]);
            // The string is split on spaces before substitution, so a value that contains spaces,
            // such as a game directory path, stays a single argument.
            arguments.AddRange((version.MinecraftArguments ?? string.Empty)
                .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Select(argument => GameRules.Substitute(argument, values)));
        }

        // Versions without Quick Play join through the older direct-connect arguments.
        if (server is { } target && !features["is_quick_play_multiplayer"])
        {
            // For host "h" with port 25566 this appends --server h --port 25566.
            arguments.AddRange(["--server", target.Host, "--port", target.Port.ToString(CultureInfo.InvariantCulture)]);
        }

        return arguments;
    }

    /// <summary>
    /// Filters each argument by its rules for the current OS and these features, flattens the
    /// allowed values and fills in their placeholders.
    /// </summary>
    private static IEnumerable<string> Expand(
        IEnumerable<GameArgument> arguments,
        IReadOnlyDictionary<string, bool> features,
        IReadOnlyDictionary<string, string> values) =>
        arguments
            .Where(argument => GameRules.Allows(argument.Rules, GameRules.CurrentOs, features))
            .SelectMany(argument => argument.Values)
            .Select(value => GameRules.Substitute(value, values));

    /// <summary>
    /// "host", "host:port" or "[v6]:port"; the port defaults to 25565.
    /// </summary>
    private static (string Host, int Port)? ParseServer(string? endpoint)
    {
        // "h:25566" has one colon, so it gives ("h", 25566). "[::1]:25566" has its last colon
        // after ']', so it gives ("[::1]", 25566) with the brackets kept. A bare "::1" gives
        // ("::1", 25565). A port with signs, spaces, other characters or too many digits fails to
        // parse, and the whole text then becomes the host with port 25565.
        endpoint = endpoint?.Trim();
        if (string.IsNullOrEmpty(endpoint))
        {
            return null;
        }

        var colon = endpoint.LastIndexOf(':');
        var hasPort = (colon > 0 && endpoint.IndexOf(':') == colon) || (endpoint.StartsWith('[') && colon > endpoint.IndexOf(']'));
        return hasPort && int.TryParse(endpoint[(colon + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out var port)
            ? (endpoint[..colon], port)
            : (endpoint, 25565);
    }

    private void StartGame(MinecraftInstance instance, string javaPath, List<string> arguments)
    {
        // The log is overwritten on each launch. AutoFlush writes every line at once, so the
        // output is on disk even if the launcher stops.
        Directory.CreateDirectory(Path.Combine(instance.GameDirectory, "logs"));
        var log = new StreamWriter(Path.Combine(instance.GameDirectory, "logs", "launcher-output.log"), append: false) { AutoFlush = true };
        var startInfo = new ProcessStartInfo(javaPath)
        {
            WorkingDirectory = instance.GameDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // ArgumentList passes each entry as its own argument, so spaces inside paths do not split
        // it.
        arguments.ForEach(startInfo.ArgumentList.Add);
        var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
        // Standard output and standard error events can arrive on different threads, so the shared
        // writer is locked for each line.
        DataReceivedEventHandler write = (_, line) =>
        {
            // A null Data marks the end of that stream.
            if (line.Data is not null)
            {
                lock (log)
                {
                    log.WriteLine(line.Data);
                }
            }
        };
        process.OutputDataReceived += write;
        process.ErrorDataReceived += write;
        // Taken before Start, so crash reports written during this run are at or after this time.
        var startedAt = DateTime.UtcNow;
        try
        {
            process.Start();
        }
        catch
        {
            // When Java cannot be started, no watcher will ever dispose the writer or the process,
            // so both are disposed here before rethrowing.
            log.Dispose();
            process.Dispose();
            throw;
        }

        // Reading has to begin after Start, or the data events are never raised.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        logger.LogInformation("Started {Instance} (process {ProcessId}) with {Java}.", instance.Name, process.Id, javaPath);
        // Not awaited, so the launch returns while the game runs. From here on WatchAsync owns the
        // process and the log.
        _ = WatchAsync(instance, process, log, startedAt);
    }

    /// <summary>
    /// Waits for the game to exit. A crash leaves its report in crash-reports for crash recovery;
    /// the log names it.
    /// </summary>
    private async Task WatchAsync(MinecraftInstance instance, Process process, StreamWriter log, DateTime startedAt)
    {
        // Stays -1 if waiting for the exit or reading the exit code throws.
        var exitCode = -1;
        FileInfo? report = null;
        try
        {
            await process.WaitForExitAsync().ConfigureAwait(false);
            exitCode = process.ExitCode;
            var reports = new DirectoryInfo(Path.Combine(instance.GameDirectory, "crash-reports"));
            // Looked up only after a non-zero exit, when the crash-reports directory exists. It
            // takes the newest .txt file written from 2 seconds before the start onward, so a
            // process started at t accepts a report written at t - 1 s.
            report = exitCode == 0 || !reports.Exists
                ? null
                : reports.GetFiles("*.txt").Where(file => file.LastWriteTimeUtc >= startedAt.AddSeconds(-2)).MaxBy(file => file.LastWriteTimeUtc);
            // The output handlers may still be writing lines, so the closing lines share their
            // lock.
            lock (log)
            {
                log.WriteLine($"[launcher] The game exited with code {exitCode}.");
                if (report is not null)
                {
                    log.WriteLine("[launcher] Crash report: " + report.FullName);
                }
            }

            if (exitCode != 0)
            {
                logger.LogWarning("{Instance} exited with code {Code}; crash report: {Report}", instance.Name, exitCode, report?.FullName ?? "none");
            }
        }
        catch (Exception exception)
        {
            logger.LogWarning(exception, "Watching {Instance} failed.", instance.Name);
        }
        finally
        {
            // Disposed under the lock, so no late output line is written to a closed writer.
            lock (log)
            {
                log.Dispose();
            }

            process.Dispose();
        }

        // Raised after cleanup and outside the try, whether or not the watch succeeded.
        GameExited?.Invoke(this, (exitCode, report is not null));
    }

    /// <summary>
    /// Reports on the caller's thread, so the stage tracking above sees every report in order.
    /// </summary>
    private sealed class InlineProgress<T>(Action<T> report) : IProgress<T>
    {
        /// <summary>
        /// The callback runs synchronously inside Report.
        /// </summary>
        public void Report(T value) => report(value);
    }
}
