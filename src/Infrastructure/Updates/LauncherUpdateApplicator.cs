/*
 * Runs the update apply host from its command line. CreateApplyArguments builds a list of
 * name/value pairs led by a flag, and TryRunApplyMode parses that list back. Apply then waits for
 * the old launcher process, copies the install folder to a backup, extracts the zip over the
 * install folder and starts the new executable with the confirmation flag. The update counts as
 * good when a health file appears within the timeout. If it does not, or extraction fails, the
 * install folder is emptied, refilled from the backup and the old build is started again. Progress
 * and failures go to an append-only log whose own write errors are swallowed.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using NovaLauncher.Infrastructure.Files;

namespace NovaLauncher.Infrastructure.Updates;

/// <summary>
/// The command line of the apply host: a copy of the launcher started with these arguments
/// replaces the install folder with the downloaded package.
/// </summary>
public static class LauncherUpdateApplicator
{
    private const string ApplyUpdateFlag = "--apply-update";

    private static readonly TimeSpan ExitWait = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan DefaultHealthWait = TimeSpan.FromSeconds(60);

    /// <summary>
    /// The flag must come first and each name must be followed by its value, because
    /// TryRunApplyMode checks args[0] and reads the rest in pairs. The pid uses the invariant
    /// culture so that NumberStyles.None can parse it back.
    /// </summary>
    public static IEnumerable<string> CreateApplyArguments(
        int processId,
        string packagePath,
        string currentExecutablePath,
        string installDirectory,
        string backupDirectory,
        string logPath,
        string version,
        string startupHealthFile)
    {
        return
        [
            ApplyUpdateFlag,
            "--pid", processId.ToString(System.Globalization.CultureInfo.InvariantCulture),
            "--package", packagePath,
            "--executable", currentExecutablePath,
            "--install-dir", installDirectory,
            "--backup-dir", backupDirectory,
            "--log", logPath,
            "--version", version,
            "--health-file", startupHealthFile
        ];
    }

    /// <summary>
    /// Returns false when <paramref name="args" /> are not the arguments of
    /// <see cref="CreateApplyArguments" />. Otherwise waits for the old process to exit, backs up
    /// the install folder, extracts the package over it and starts the new build with
    /// <see cref="LauncherUpdateHealth.ConfirmationFlag" />; when the health file does not appear
    /// within <paramref name="healthTimeout" /> (60 s by default) the backup is restored and the
    /// old build started. Every step is written to the log; returns true when done.
    /// </summary>
    public static bool TryRunApplyMode(IReadOnlyList<string> args, TimeSpan? healthTimeout = null)
    {
        if (args.Count == 0 || !string.Equals(args[0], ApplyUpdateFlag, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Pairs are read from index 1. For ["--apply-update", "--pid", "42", "--log"], only
        // --pid=42 is stored and the unpaired trailing --log is dropped. A repeated name keeps its
        // last value.
        for (var i = 1; i + 1 < args.Count; i += 2)
        {
            values[args[i]] = args[i + 1];
        }

        string Value(string name) => values.GetValueOrDefault(name) ?? string.Empty;
        string[] required = ["--package", "--executable", "--install-dir", "--backup-dir", "--log", "--version", "--health-file"];
        // Malformed apply arguments still return true, because this was an apply-mode call, but
        // nothing is done or logged, since the log path may be the missing value.
        // NumberStyles.None rejects a sign or whitespace, so "-1" and " 42" fail.
        if (required.Any(name => string.IsNullOrWhiteSpace(Value(name))) ||
            !int.TryParse(Value("--pid"), NumberStyles.None, CultureInfo.InvariantCulture, out var processId))
        {
            return true;
        }

        var logPath = Value("--log");
        try
        {
            // Any exception from Apply, including one thrown during the restore, is only logged.
            // The return value never reports whether the update succeeded.
            Apply(
                processId,
                Value("--package"),
                Value("--executable"),
                Value("--install-dir"),
                Value("--backup-dir"),
                logPath,
                Value("--version"),
                Value("--health-file"),
                healthTimeout ?? DefaultHealthWait);
        }
        catch (Exception exception)
        {
            Log(logPath, "Update failed: " + exception);
        }

        return true;
    }

    private static void Apply(
        int processId,
        string packagePath,
        string executablePath,
        string installDirectory,
        string backupDirectory,
        string logPath,
        string version,
        string healthFile,
        TimeSpan healthTimeout)
    {
        Log(logPath, $"Applying launcher update {version} from {packagePath} to {installDirectory}.");
        // If the old process is still running after ExitWait, nothing is backed up or extracted
        // and the install folder is left as it was.
        if (!WaitForExit(processId))
        {
            Log(logPath, $"Process {processId} did not exit; the update was not applied.");
            return;
        }

        // The old backup is cleared so that its files cannot mix into the new backup, which the
        // restore copies back. A failure here or in the copy leaves Apply before the install
        // folder is touched.
        if (Directory.Exists(backupDirectory))
        {
            Directory.Delete(backupDirectory, recursive: true);
        }

        FileSystemHelpers.CopyDirectory(installDirectory, backupDirectory);
        Log(logPath, $"Backed up the install folder to {backupDirectory}.");

        // It is declared outside the try so that finally can dispose it on every path, including
        // after Stop.
        Process? newBuild = null;
        try
        {
            ZipFile.ExtractToDirectory(packagePath, installDirectory, overwriteFiles: true);
            Log(logPath, "Extracted the package.");
            // Deleting any earlier health file means only a file written after this start can
            // count as confirmation.
            if (File.Exists(healthFile))
            {
                File.Delete(healthFile);
            }

            newBuild = Start(executablePath, installDirectory, LauncherUpdateHealth.ConfirmationFlag, logPath);
            // Start returns null when the launch fails, and that goes straight to the restore
            // without waiting. Returning here skips the restore, and the backup folder is not
            // removed.
            if (newBuild is not null && WaitForFile(healthFile, healthTimeout))
            {
                Log(logPath, $"Launcher update {version} confirmed its start-up.");
                return;
            }

            Log(logPath, "The new build did not confirm its start-up; rolling back.");
            Stop(newBuild);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // Exception types other than these skip the restore entirely and reach only the log in
            // TryRunApplyMode.
            Log(logPath, "Could not extract the package; rolling back: " + exception.Message);
        }
        finally
        {
            newBuild?.Dispose();
        }

        // Only the contents go: the folder is the apply host's working directory, which Windows
        // does not delete.
        foreach (var directory in Directory.EnumerateDirectories(installDirectory))
        {
            Directory.Delete(directory, recursive: true);
        }

        foreach (var file in Directory.EnumerateFiles(installDirectory))
        {
            File.Delete(file);
        }

        // The folder was emptied first, so files added by the package but absent from the backup
        // do not survive the restore.
        FileSystemHelpers.CopyDirectory(backupDirectory, installDirectory);
        Log(logPath, "Restored the previous build.");
        // The restored build gets no confirmation flag and no health file is awaited. Its process
        // handle is disposed at once.
        Start(executablePath, installDirectory, null, logPath)?.Dispose();
    }

    /// <summary>
    /// Returns false only when the process is still running after ExitWait, which is two minutes.
    /// An id that GetProcessById rejects counts as exited.
    /// </summary>
    private static bool WaitForExit(int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            return process.WaitForExit(ExitWait);
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            // The process has already exited.
            return true;
        }
    }

    /// <summary>
    /// Polls every 200 ms, so a timeout can overshoot by up to that much. A zero timeout still
    /// returns true if the file already exists.
    /// </summary>
    private static bool WaitForFile(string path, TimeSpan timeout)
    {
        var stopwatch = Stopwatch.StartNew();
        while (!File.Exists(path))
        {
            if (stopwatch.Elapsed >= timeout)
            {
                return false;
            }

            Thread.Sleep(200);
        }

        return true;
    }

    /// <summary>
    /// With UseShellExecute false, ArgumentList passes the flag as one argument without shell
    /// quoting, and the install folder is the working directory. Launch errors are logged and give
    /// null instead of throwing.
    /// </summary>
    private static Process? Start(string executablePath, string workingDirectory, string? argument, string logPath)
    {
        try
        {
            var startInfo = new ProcessStartInfo(executablePath)
            {
                WorkingDirectory = workingDirectory,
                UseShellExecute = false
            };
            if (argument is not null)
            {
                startInfo.ArgumentList.Add(argument);
            }

            var process = Process.Start(startInfo);
            Log(logPath, $"Started {executablePath} {argument}.");
            return process;
        }
        catch (Exception exception) when (exception is Win32Exception or IOException or InvalidOperationException)
        {
            Log(logPath, $"Could not start {executablePath}: {exception.Message}");
            return null;
        }
    }

    /// <summary>
    /// Kills the whole process tree and waits up to 5 s before the restore begins. A null process
    /// or one that has already exited is skipped.
    /// </summary>
    private static void Stop(Process? process)
    {
        try
        {
            if (process is { HasExited: false })
            {
                process.Kill(entireProcessTree: true);
                process.WaitForExit(5000);
            }
        }
        catch (Exception exception) when (exception is InvalidOperationException or Win32Exception)
        {
            // It exited in the meantime.
        }
    }

    /// <summary>
    /// Each line starts with the local time in round-trip ("O") format. The log's folder is created
    /// on demand.
    /// </summary>
    private static void Log(string logPath, string message)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(logPath))!);
            File.AppendAllText(logPath, $"{DateTimeOffset.Now:O} {message}{Environment.NewLine}");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A log that cannot be written must not stop the update.
        }
    }
}
