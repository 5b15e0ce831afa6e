/*
 * Tests the launcher self-update path against StubServer: checking the feed, downloading and
 * verifying the package, consuming the pending update after a restart, and the apply mode that
 * swaps the install folder or rolls it back. UpdateRoutes.LatestVersion is static state that each
 * test sets and Dispose resets, which works because parallel test runs are disabled for the
 * assembly. The apply tests build an install folder, a zipped build and shell scripts under the
 * temp folder, then call LauncherUpdateApplicator with arguments from CreateApplyArguments.
 */
using System.IO.Compression;
using Microsoft.Extensions.DependencyInjection;
using NovaLauncher.App.Services;
using NovaLauncher.Application.Models;
using NovaLauncher.Infrastructure.Configuration;
using NovaLauncher.Infrastructure.Updates;
using NovaLauncher.Stubs;

namespace NovaLauncher.Tests.Updates;

public sealed class UpdateTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test gets its own server and temp
    /// folder.
    /// </summary>
    private readonly StubServer _stub = StubServer.Start();
    private readonly string _temp = Path.Combine(Path.GetTempPath(), "nova-launcher-tests", Guid.NewGuid().ToString("N"));

    // LauncherUpdateStatusService dispatches through WPF, which does not load on Linux, so the
    // job is run through the steps CheckAndApplyAsync shows on the banner.
    [Fact]
    public async Task NewerVersion_IsDownloaded_AndConfirmedAfterTheRestart()
    {
        UpdateRoutes.LatestVersion = "99.1.0";
        using var services = Services();
        var updates = services.Get<LauncherUpdateService>();

        var manifest = await updates.CheckAsync();
        Assert.NotNull(manifest);
        Assert.Equal("Changes in 99.1.0.", manifest.ReleaseNotes);
        var reports = new List<DownloadProgress>();
        // SyncProgress calls the list's Add directly, so every report is recorded before
        // DownloadAsync returns, whereas Progress<T> posts its reports and the last one could
        // arrive late.
        var packagePath = await updates.DownloadAsync(manifest, new SyncProgress(reports.Add));

        // The final report must match both the file size on disk and the announced total, which
        // shows the count covers the whole package.
        Assert.Equal(new FileInfo(packagePath).Length, reports[^1].DownloadedBytes);
        Assert.Equal(reports[^1].DownloadedBytes, reports[^1].TotalBytes);
        using (var zip = ZipFile.OpenRead(packagePath))
        {
            Assert.NotNull(zip.GetEntry("version.txt"));
        }

        // The apply host restarts the new build with the confirmation flag.
        var completion = await services.Get<LauncherUpdateCompletionService>()
            .TryConsumeAsync([LauncherUpdateHealth.ConfirmationFlag], "v99.1.0");
        Assert.NotNull(completion);
        Assert.Equal(LauncherUpdateService.CurrentVersion, completion.PreviousVersion);
        Assert.Equal("Changes in 99.1.0.", completion.ReleaseNotes);
        Assert.False(File.Exists(Path.Combine(services.Root, "updates", "pending-update.json")));
    }

    [Fact]
    public async Task SameVersion_IsUpToDate_AndAFailingFeedThrows()
    {
        // A feed version equal to the running one, even with a v prefix, counts as up to date, so
        // CheckAsync returns null.
        UpdateRoutes.LatestVersion = "v" + LauncherUpdateService.CurrentVersion;
        using (var services = Services())
        {
            Assert.Null(await services.Get<LauncherUpdateService>().CheckAsync());
        }

        // PostConfigure runs after the Launcher section is bound, so it replaces the feed URL from
        // StubServer with the missing route, and CheckAsync is expected to throw.
        using (var services = Services(options => options.UpdateFeedUrl = _stub.BaseUrl + "/launcher/missing.json"))
        {
            await Assert.ThrowsAsync<HttpRequestException>(() => services.Get<LauncherUpdateService>().CheckAsync());
        }
    }

    [Fact]
    public async Task PackageWithAnotherChecksum_IsRejected_AndNothingIsRecorded()
    {
        UpdateRoutes.LatestVersion = "99.1.0";
        using var services = Services();
        var updates = services.Get<LauncherUpdateService>();
        var manifest = await updates.CheckAsync();

        await Assert.ThrowsAsync<InvalidDataException>(
            () => updates.DownloadAsync(manifest! with { Sha256 = new string('0', 64) }, null));
        Assert.Empty(Directory.EnumerateFiles(Path.Combine(services.Root, "updates")));
    }

    [Fact]
    public void Apply_ReplacesTheInstallFolder_WhenTheNewBuildConfirms()
    {
        var (install, backup, health, log) = PrepareInstall();
        // The "new build" writes its first argument into the health file, as the launcher does on a confirmation start.
        var executable = Script("launch.sh", $"echo \"$1\" > '{health}'");

        // The script writes its first argument to the health file, and apply mode counts the
        // confirmation flag appearing there within the 10 second wait as success.
        Assert.True(LauncherUpdateApplicator.TryRunApplyMode(Arguments(executable, install, backup, health, log), TimeSpan.FromSeconds(10)));

        Assert.Equal("new", File.ReadAllText(Path.Combine(install, "launcher.txt")));
        Assert.True(File.Exists(Path.Combine(install, "plugins", "added.txt")));
        Assert.Equal("old", File.ReadAllText(Path.Combine(backup, "launcher.txt")));
        Assert.Equal(LauncherUpdateHealth.ConfirmationFlag, File.ReadAllText(health).Trim());
        Assert.Contains("confirmed", File.ReadAllText(log));
    }

    [Fact]
    public async Task Apply_RollsBack_WhenTheNewBuildNeverConfirms()
    {
        var (install, backup, health, log) = PrepareInstall();
        var launches = Path.Combine(_temp, "launches.txt");
        var executable = Script("launch.sh", $"echo \"start $1\" >> '{launches}'");
        // Windows cannot delete the apply host's working directory, so the folder itself must stay (a new one loses this mode).
        var mode = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute | UnixFileMode.OtherExecute;
        File.SetUnixFileMode(install, mode);

        // The script never writes the health file, so after the 1 second wait apply mode restores
        // the old build and starts it again.
        LauncherUpdateApplicator.TryRunApplyMode(Arguments(executable, install, backup, health, log), TimeSpan.FromSeconds(1));

        Assert.Equal("old", File.ReadAllText(Path.Combine(install, "launcher.txt")));
        Assert.Equal(mode, File.GetUnixFileMode(install));
        // Rollback removes files that only the new build had, and it deletes the health file.
        Assert.False(Directory.Exists(Path.Combine(install, "plugins")));
        Assert.False(File.Exists(health));
        // The new build with the flag, then the restored old build without it.
        await TestServices.WaitUntilAsync(() => File.Exists(launches) && File.ReadAllLines(launches).Length == 2);
        Assert.Equal(["start " + LauncherUpdateHealth.ConfirmationFlag, "start"], File.ReadAllLines(launches).Select(line => line.Trim()));
        Assert.Contains("Restored the previous build", File.ReadAllText(log));
    }

    public void Dispose()
    {
        _stub.Dispose();
        // Resets the shared static version, so a later test that does not set it sees the default.
        UpdateRoutes.LatestVersion = "1.0.0";
        if (Directory.Exists(_temp))
        {
            Directory.Delete(_temp, recursive: true);
        }
    }

    private TestServices Services(Action<LauncherOptions>? options = null) => new(_stub, services =>
    {
        if (options is not null)
        {
            services.PostConfigure(options);
        }
    });

    private (string Install, string Backup, string Health, string Log) PrepareInstall()
    {
        var install = Path.Combine(_temp, "install");
        Directory.CreateDirectory(install);
        File.WriteAllText(Path.Combine(install, "launcher.txt"), "old");

        var build = Path.Combine(_temp, "build");
        Directory.CreateDirectory(Path.Combine(build, "plugins"));
        File.WriteAllText(Path.Combine(build, "launcher.txt"), "new");
        File.WriteAllText(Path.Combine(build, "plugins", "added.txt"), "new");
        ZipFile.CreateFromDirectory(build, Path.Combine(_temp, "package.zip"));

        var health = Path.Combine(_temp, "updates", "startup-health.txt");
        // A health file left from an earlier run must not count as a confirmation.
        LauncherUpdateHealth.MarkHealthy(health);
        return (install, Path.Combine(_temp, "backup"), health, Path.Combine(_temp, "logs", "updater.log"));
    }

    private string[] Arguments(string executable, string install, string backup, string health, string log)
    {
        // The old launcher has already exited.
        using var exited = System.Diagnostics.Process.Start("/bin/true")!;
        exited.WaitForExit();
        return LauncherUpdateApplicator.CreateApplyArguments(
            exited.Id, Path.Combine(_temp, "package.zip"), executable, install, backup, log, "2.0.0", health).ToArray();
    }

    private string Script(string name, string body)
    {
        var path = Path.Combine(_temp, name);
        // The shebang line lets the script run directly as the executable, and on non-Windows
        // systems the mode below marks it executable.
        File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
        if (!OperatingSystem.IsWindows())
        {
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }

        return path;
    }

    private sealed class SyncProgress(Action<DownloadProgress> report) : IProgress<DownloadProgress>
    {
        public void Report(DownloadProgress value) => report(value);
    }
}
