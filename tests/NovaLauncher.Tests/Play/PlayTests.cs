/*
 * Runs the play workflow end to end against a stub server and a game process that records its
 * arguments in a file in the game directory. The tests cover installing a vanilla version from
 * Home, launching with an offline account while the launcher window hides and shows, automatic
 * world backups before launch, and repair after files are deleted or damaged. They also cover
 * quick-play and legacy server-join arguments, native extraction for an old Forge version, and a
 * crash that leaves its report for crash recovery. NextExitAsync hooks the play service's exit
 * event before each launch so a test can await the exit code, and After reads the value that
 * follows a flag in the recorded lines.
 */
using Microsoft.Extensions.DependencyInjection;
using NovaLauncher.App.Services;
using NovaLauncher.App.ViewModels;
using NovaLauncher.Application.Interfaces;
using NovaLauncher.Application.Models;
using NovaLauncher.Domain.Enums;
using NovaLauncher.Infrastructure.Launching;
using NovaLauncher.Stubs;

namespace NovaLauncher.Tests.Play;

public sealed class PlayTests
{
    [Fact]
    public void Home_InstallsNewVanilla_PlaysWithTheAccount_AndRepairsADeletedLibrary() => AsyncContext.Run(async () =>
    {
        using var stub = StubServer.Start();
        var window = new RecordingWindowService();
        using var services = new TestServices(stub, s => s.AddSingleton<ILauncherWindowService>(window));
        var account = await services.Get<IAuthenticationService>().AddOfflineAsync("Steve");
        var home = services.Get<HomeViewModel>();
        await home.RefreshHomeBackgroundCommand.ExecuteAsync(null);
        // Picks the plain 1.21.4 release, not an instance, so Install has to create a new instance
        // for it.
        home.SelectedVersion = home.Versions.Single(version => !version.IsInstance && version.MinecraftVersion == "1.21.4");

        await home.InstallCommand.ExecuteAsync(null);
        var instance = (await services.Get<IInstanceWorkflowService>().GetSelectedAsync())!;
        Assert.Equal(InstanceStatus.Installed, instance.Status);
        // After the install, the selected Home entry is the new instance.
        Assert.True(home.SelectedVersion!.IsInstance);
        var shared = services.Get<IAppDataService>().Paths.SharedDirectory;
        var libraries = Path.Combine(shared, "libraries", "org", "standin");
        Assert.True(File.Exists(Path.Combine(shared, "versions", "1.21.4", "1.21.4.jar")));
        Assert.True(File.Exists(Path.Combine(libraries, "common", "1.0", "common-1.0.jar")));
        // Only the platform library folder for the current OS is downloaded.
        Assert.Equal(["platform-" + GameRules.CurrentOs], Directory.GetDirectories(libraries, "platform-*").Select(Path.GetFileName));
        // Asset objects are stored in subfolders, hence the recursive search, which finds two
        // files.
        Assert.Equal(2, Directory.GetFiles(Path.Combine(shared, "assets", "objects"), "*", SearchOption.AllDirectories).Length);
        Assert.Contains(await services.Get<IDownloadQueueService>().GetRecentAsync(50), item => item.FileName == "1.21.4.jar");

        // A world gets an automatic backup before each launch; only the newest two are kept.
        Directory.CreateDirectory(Path.Combine(instance.GameDirectory, "saves", "Island"));
        await File.WriteAllTextAsync(Path.Combine(instance.GameDirectory, "saves", "Island", "level.dat"), "world");
        for (var launch = 0; launch < 3; launch++)
        {
            // The exit hook is attached before Play runs, so a game that ends quickly cannot be
            // missed.
            var exit = NextExitAsync(services);
            await home.PlayCommand.ExecuteAsync(null);
            Assert.Equal(0, await exit);
        }

        // Each launch hides the launcher and shows it again after the game exits, so three
        // launches give three pairs.
        Assert.Equal(["Hide", "Show", "Hide", "Show", "Hide", "Show"], window.Calls);
        var arguments = await File.ReadAllLinesAsync(Path.Combine(instance.GameDirectory, "stand-in-launch.txt"));
        Assert.Equal("Steve", After(arguments, "--username"));
        // The offline account's uuid is passed without dashes.
        Assert.Equal(account.MinecraftUuid!.Replace("-", ""), After(arguments, "--uuid"));
        Assert.Equal("1.21.4", After(arguments, "--version"));
        Assert.Equal(instance.GameDirectory, After(arguments, "--gameDir"));
        Assert.Equal(Path.Combine(shared, "assets"), After(arguments, "--assetsDir"));
        Assert.Equal("1.21.4", After(arguments, "--assetIndex"));
        // The offline account gets the full game rather than the demo, and Home passes no
        // quick-play server.
        Assert.DoesNotContain("--demo", arguments);
        Assert.DoesNotContain("--quickPlayMultiplayer", arguments);
        Assert.NotNull((await services.Get<IInstanceWorkflowService>().GetByIdAsync(instance.Id))!.LastPlayedAt);
        Assert.Contains("Stand-in game ran", await File.ReadAllTextAsync(Path.Combine(instance.GameDirectory, "logs", "launcher-output.log")));
        var backups = await services.Get<IInstanceBackupService>().GetManagedBackupsAsync(instance.Id);
        // Three launches made three automatic backups, of which two remain.
        Assert.Equal(2, backups.Count(backup => backup.Reason == "automatic before launch"));

        // A start that fails without a crash report (no client jar) does not point to crash recovery.
        var common = Path.Combine(libraries, "common", "1.0", "common-1.0.jar");
        File.Delete(common);
        // The deleted library gives repair something to restore.
        File.Delete(Path.Combine(shared, "versions", "1.21.4", "1.21.4.jar"));
        var failed = NextExitAsync(services);
        await home.PlayCommand.ExecuteAsync(null);
        Assert.Equal(1, await failed);
        // The status holds only the exit code here, unlike the crash test, whose status goes on to
        // crash recovery.
        Assert.Equal("The game exited with code 1.", home.StatusMessage);
        await home.RepairCommand.ExecuteAsync(null);
        Assert.True(File.Exists(common));
        Assert.Equal("Vanilla 1.21.4 is repaired.", home.StatusMessage);
        // Repair makes a managed backup before it changes files.
        Assert.Contains(await services.Get<IInstanceBackupService>().GetManagedBackupsAsync(instance.Id), backup => backup.Reason == "before repair");

        // A profile selected elsewhere is the one Home then shows; repair fetches its damaged version JSON and loader profile again.
        var fabric = await services.CreateSelectedInstanceAsync("Fabric 1.21.4", "1.21.4", LoaderType.Fabric, "0.16.10");
        await home.RefreshHomeBackgroundCommand.ExecuteAsync(null);
        // After a refresh, Home follows the instance selected outside it.
        Assert.Equal(fabric.Id, home.SelectedVersion!.InstanceId);
        await home.InstallCommand.ExecuteAsync(null);
        await File.WriteAllTextAsync(Path.Combine(shared, "versions", "1.21.4", "1.21.4.json"), "{");
        // Writing a lone "{" makes both JSON files unreadable, so repair must handle damaged
        // metadata, not only missing files.
        await File.WriteAllTextAsync(Path.Combine(shared, "versions", "fabric-loader-0.16.10-1.21.4", "fabric-loader-0.16.10-1.21.4.json"), "{");
        await home.RepairCommand.ExecuteAsync(null);
        Assert.Equal("Fabric 1.21.4 is repaired.", home.StatusMessage);
    });

    [Fact]
    public void ServersJoin_InstallsAndPassesTheQuickPlayServer() => AsyncContext.Run(async () =>
    {
        using var stub = StubServer.Start();
        using var services = new TestServices(stub);
        await services.Get<IAuthenticationService>().AddOfflineAsync("Alex");
        var instance = await services.CreateSelectedInstanceAsync("Test 1.21.4", "1.21.4");
        // The profile is tied to the instance and uses a non-default port, so the quick-play
        // address must carry that port.
        await services.Get<IServerProfileService>().SaveAsync(new ServerProfileSaveRequest(null, "Hub", "play.example.net", 25570, instance.Id, false));
        var servers = services.Get<ServersViewModel>();
        await servers.EnsureInitializedAsync();
        servers.SelectedServer = Assert.Single(servers.Servers);

        var exit = NextExitAsync(services);
        await servers.LaunchSelectedCommand.ExecuteAsync(null);
        Assert.StartsWith("Minecraft is launching", servers.StatusMessage);
        Assert.Equal(0, await exit);
        var arguments = await File.ReadAllLinesAsync(Path.Combine(instance.GameDirectory, "stand-in-launch.txt"));
        Assert.Equal("play.example.net:25570", After(arguments, "--quickPlayMultiplayer"));
        // The quick-play path points to a file inside a quickPlay folder in the game directory.
        Assert.StartsWith(Path.Combine(instance.GameDirectory, "quickPlay") + Path.DirectorySeparatorChar, After(arguments, "--quickPlayPath"));
        // For 1.21.4 the join goes through quick play only, and the older --server flag is not
        // passed.
        Assert.DoesNotContain("--server", arguments);
        Assert.Equal(InstanceStatus.Installed, (await services.Get<IInstanceWorkflowService>().GetByIdAsync(instance.Id))!.Status);
    });

    [Fact]
    public async Task LegacyForge_ExtractsNatives_AndJoinsWithServerArguments()
    {
        using var stub = StubServer.Start();
        using var services = new TestServices(stub);
        await services.Get<IAuthenticationService>().AddOfflineAsync("Notch");
        var instance = await services.CreateSelectedInstanceAsync("Test 1.12.2", "1.12.2", LoaderType.Forge, "14.23.5.2860");

        var exit = NextExitAsync(services);
        // Launches straight through the play service with a server address and no port, so the
        // checks below expect 25565.
        await services.Get<IPlayWorkflowService>().LaunchSelectedAsync(new Progress<LaunchProgress>(), new MinecraftLaunchOptions(null, "mc.example.net"));
        Assert.Equal(0, await exit);
        var arguments = await File.ReadAllLinesAsync(Path.Combine(instance.GameDirectory, "stand-in-launch.txt"));
        Assert.Equal("Notch", After(arguments, "--username"));
        // The 1.12.2 Forge launch passes the Forge tweaker class.
        Assert.Equal("net.minecraftforge.fml.common.launcher.FMLTweaker", After(arguments, "--tweakClass"));
        Assert.Equal("mc.example.net", After(arguments, "--server"));
        Assert.Equal("25565", After(arguments, "--port"));
        var natives = Path.Combine(services.Get<IAppDataService>().Paths.SharedDirectory, "versions", "1.12.2", "natives");
        // Natives go into a natives folder under the shared version, and only the current OS's
        // native file is there.
        Assert.Equal(["standin-" + GameRules.CurrentOs + ".native"], Directory.GetFileSystemEntries(natives).Select(Path.GetFileName));
    }

    [Fact]
    public void CrashingGame_LeavesItsReportForCrashRecovery_AndBringsTheLauncherBack() => AsyncContext.Run(async () =>
    {
        using var stub = StubServer.Start();
        var window = new RecordingWindowService();
        using var services = new TestServices(stub, s => s.AddSingleton<ILauncherWindowService>(window));
        await services.Get<IAuthenticationService>().AddOfflineAsync("Steve");
        var instance = await services.CreateSelectedInstanceAsync("Test 1.21.4", "1.21.4");
        var home = services.Get<HomeViewModel>();
        await home.RefreshHomeBackgroundCommand.ExecuteAsync(null);
        // This empty marker file makes the next launch crash, exit with code 1 and write a crash
        // report.
        await File.WriteAllTextAsync(Path.Combine(instance.GameDirectory, "crash-next-launch"), "");

        var exit = NextExitAsync(services);
        await home.PlayCommand.ExecuteAsync(null);
        Assert.Equal(1, await exit);
        // The launcher window comes back even after a crash.
        Assert.Equal(["Hide", "Show"], window.Calls);
        Assert.Contains("code 1. Crash recovery", home.StatusMessage);
        var report = Assert.Single(Directory.GetFiles(Path.Combine(instance.GameDirectory, "crash-reports")));
        // The launcher's output log names the crash report's path.
        Assert.Contains(report, await File.ReadAllTextAsync(Path.Combine(instance.GameDirectory, "logs", "launcher-output.log")));
        var state = await services.Get<ICrashRecoveryService>().GetStateAsync(instance);
        Assert.NotNull(state.Report);
        Assert.Contains("memory", state.Report.Summary);
    });

    /// <summary>
    /// The exit code of the next game that exits (after Home's own handler has run).
    /// </summary>
    private static Task<int> NextExitAsync(TestServices services)
    {
        // RunContinuationsAsynchronously stops the awaiting test from resuming inline inside the
        // event raise, so the handlers for this exit can complete first.
        var exited = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
        var play = services.Get<IPlayWorkflowService>();
        EventHandler<(int ExitCode, bool HasCrashReport)>? handler = null;
        // The handler removes itself on the first exit, so each call waits for one exit only and
        // every launch needs its own call.
        handler = (_, exit) =>
        {
            play.GameExited -= handler;
            exited.TrySetResult(exit.ExitCode);
        };
        play.GameExited += handler;
        // A game that never exits ends in a TimeoutException after 60 seconds instead of a hung
        // test.
        return exited.Task.WaitAsync(TimeSpan.FromSeconds(60));
    }

    private static string After(string[] arguments, string name) => arguments[Array.IndexOf(arguments, name) + 1];

    private sealed class RecordingWindowService : ILauncherWindowService
    {
        public List<string> Calls { get; } = [];

        public void Hide()
        {
            // Hide and Show may be called off the test's thread, so every add takes the lock on
            // the list.
            lock (Calls)
            {
                Calls.Add("Hide");
            }
        }

        public void Show()
        {
            lock (Calls)
            {
                Calls.Add("Show");
            }
        }
    }
}
