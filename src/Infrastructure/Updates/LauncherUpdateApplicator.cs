namespace NovaLauncher.Infrastructure.Updates;

/// <summary>
/// The command line of the apply host: a copy of the launcher started with these arguments
/// replaces the install folder with the downloaded package.
/// </summary>
public static class LauncherUpdateApplicator
{
    public const string ApplyUpdateFlag = "--apply-update";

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
}
