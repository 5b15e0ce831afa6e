/*
 * Tests crash recovery through the same text formatter the app uses. The tests cover naming a
 * suspected mod from a crash report, safe mode, diagnostic export, a crash marked resolved by a
 * later clean log, and restoring the latest world backup. Each test creates a Fabric instance with
 * CreateAsync and then writes files with chosen write times through Write, so what the service
 * finds depends on both content and timestamps. No stub server is started.
 */
using System.IO.Compression;
using NovaLauncher.App.Localization;
using NovaLauncher.App.Services;
using NovaLauncher.Application.Interfaces;
using NovaLauncher.Application.Models;
using NovaLauncher.Domain.Entities;
using NovaLauncher.Domain.Enums;

namespace NovaLauncher.Tests.CrashRecovery;

// ModLibrariesViewModel needs every page's services; its crash commands call these two the same way.
public sealed class CrashRecoveryTests
{
    /// <summary>
    /// The report names Sodium (sodium) 0.5.8 as the suspect, which the test expects to be matched
    /// to the jar sodium-fabric-0.5.8.jar. Its details also contain OutOfMemoryError, yet the
    /// expected summary is the mixin one.
    /// </summary>
    private const string MixinReport = """
        ---- Minecraft Crash Report ----
        org.spongepowered.asm.mixin.transformer.throwables.MixinTransformerError: boom
        Suspected Mod:
        	Sodium (sodium), Version: 0.5.8
        		at TRANSFORMER/sodium@0.5.8/me.sodium.Client.init(Client.java:40)
        -- System Details --
        	Backend API: OpenGL 4.6 java.lang.OutOfMemoryError
        """;

    [Fact]
    public async Task CrashRecovery_NamesTheSuspect_SafeModeTwice_AndExportsDiagnostics()
    {
        using var services = new TestServices();
        var (instance, recovery, formatter) = await CreateAsync(services);
        // Three jars are written, which matches the "3 mod(s) disabled" text expected below.
        foreach (var jar in new[] { "sodium-fabric-0.5.8.jar", "lithium.jar", "fabric-api.jar" })
        {
            Write(instance, "mods/" + jar, "jar", DateTime.UtcNow);
        }

        // The report is five minutes older than the jars.
        Write(instance, "crash-reports/crash-client.txt", MixinReport, DateTime.UtcNow.AddMinutes(-5));
        var state = await recovery.GetStateAsync(instance);
        Assert.Equal(
            "Last crash: A mixin failed to apply. This usually indicates an incompatible mod or loader version. First clue: "
            + "org.spongepowered.asm.mixin.transformer.throwables.MixinTransformerError: boom Suspected mod: Sodium (sodium-fabric-0.5.8.jar).",
            formatter.FormatState(state));

        Assert.Equal("Safe mode enabled: 3 mod(s) disabled.", formatter.FormatResult(await recovery.EnableSafeModeAsync(instance)));
        // Safe mode writes safe-mode.json in the instance folder, and a second call reports that
        // it is already active.
        Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(instance.GameDirectory)!, "safe-mode.json")));
        Assert.Equal("Safe mode is already active.", formatter.FormatResult(await recovery.EnableSafeModeAsync(instance)));

        var zip = Path.Combine(services.Root, "diagnostics.zip");
        Assert.Equal(zip, (await recovery.ExportDiagnosticsAsync(instance, zip)).OutputPath);
        using var archive = ZipFile.OpenRead(zip);
        // The export must contain exactly these three entries.
        Assert.Equal(["crash-reports/crash-client.txt", "instance.json", "mods.txt"], archive.Entries.Select(entry => entry.FullName).Order());
    }

    [Fact]
    public async Task Report_IsResolvedByALaterCleanLog_AndRestoreNeedsABackup()
    {
        using var services = new TestServices();
        var (instance, recovery, formatter) = await CreateAsync(services);
        // A native crash log written an hour ago, and a latest.log written now that points to it.
        Write(instance, "hs_err_pid42.log", "#  EXCEPTION_ACCESS_VIOLATION (0xc0000005)", DateTime.UtcNow.AddHours(-1));
        Write(instance, "logs/latest.log", "Game crashed! Crash report saved to: hs_err_pid42.log", DateTime.UtcNow);
        var crashed = await recovery.GetStateAsync(instance);
        Assert.StartsWith("The JVM crashed natively.", crashed.Report!.Summary);
        Assert.False(crashed.Report.IsResolved);

        // Rewriting latest.log with a clean stop keeps the same report Id but marks it resolved.
        Write(instance, "logs/latest.log", "Stopping!", DateTime.UtcNow);
        var resolved = await recovery.GetStateAsync(instance);
        Assert.Equal(crashed.Report.Id, resolved.Report!.Id);
        Assert.StartsWith("Last crash (resolved): ", formatter.FormatState(resolved));

        // Restoring must throw while no backup exists, and succeed once a world has been backed
        // up.
        await Assert.ThrowsAsync<InvalidOperationException>(() => recovery.RestoreLatestBackupAsync(instance));
        Write(instance, "saves/Island/level.dat", "world", DateTime.UtcNow);
        await services.Get<IInstanceBackupService>().CreateWorldBackupAsync(instance, "manual");
        Assert.Equal("restore-latest-backup", (await recovery.RestoreLatestBackupAsync(instance)).Action);
    }

    /// <summary>
    /// Creates a Fabric 0.16.10 instance on 1.20.1 and returns it with the recovery service and a
    /// formatter built on the localization service.
    /// </summary>
    private static async Task<(MinecraftInstance, ICrashRecoveryService, CrashRecoveryTextFormatter)> CreateAsync(TestServices services)
    {
        var instance = await services.Get<IInstanceWorkflowService>()
            .CreateAsync(new InstanceCreateRequest("Modded", "1.20.1", LoaderType.Fabric, "0.16.10", string.Empty));
        return (instance, services.Get<ICrashRecoveryService>(), new CrashRecoveryTextFormatter(services.Get<ILocalizationService>()));
    }

    private static void Write(MinecraftInstance instance, string relativePath, string text, DateTime writtenAtUtc)
    {
        var path = Path.Combine(instance.GameDirectory, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        // The write time is set after writing, because writing the file would otherwise set it to
        // the current time.
        File.SetLastWriteTimeUtc(path, writtenAtUtc);
    }
}
