/*
 * Drives the mod-libraries page end to end against a stub server and real files on disk. It
 * creates and selects an instance that holds one world file, then renames the instance, backs up
 * and restores the world, reads a crash report, disables the mod it names, and deletes the
 * instance. Every step runs through the page's commands on one shared page, so the steps depend on
 * this order.
 */
using NovaLauncher.App.Localization;
using NovaLauncher.App.ViewModels;
using NovaLauncher.Application.Interfaces;
using NovaLauncher.Domain.Enums;
using NovaLauncher.Stubs;

namespace NovaLauncher.Tests.ModLibraries;

public sealed class InstanceToolsTests
{
    [Fact]
    public void InstanceTools_RenameBackUpRestoreRecoverAndDelete() => AsyncContext.Run(async () =>
    {
        using var stub = StubServer.Start();
        using var services = new TestServices(stub);
        var instances = services.Get<IInstanceWorkflowService>();
        var created = await instances.CreateAsync(new("Survival", "1.20.1", LoaderType.Vanilla, null, string.Empty));
        await instances.SelectAsync(created.Id);
        // The file's contents go from "before" to "after" and back, which shows the restore
        // brought back the backed-up copy.
        var level = Path.Combine(created.GameDirectory, "saves", "World", "level.dat");
        Directory.CreateDirectory(Path.GetDirectoryName(level)!);
        await File.WriteAllTextAsync(level, "before");
        var text = services.Get<ILocalizationService>();
        var page = services.Get<ModLibrariesViewModel>();

        await page.InitializeActiveCategoryAsync();
        // Waits until the first load selects the new instance and fills the rename box with its
        // current name, because the rename below overwrites that box.
        await TestServices.WaitUntilAsync(() => page.Library.SelectedInstance?.Id == created.Id && page.Library.EditInstanceName == "Survival");
        // Shortly after the page opens it chooses the selected instance again and reloads.
        await TestServices.WaitUntilAsync(() => page.ChooseInstanceCommand.ExecutionTask is { IsCompleted: true });
        // Resource packs are shown once for Survival, then the page goes back to Modpacks.
        page.SelectedTabIndex = 2;
        await TestServices.WaitUntilAsync(() => page.ResourcePacks.SelectedInstanceName == "Survival" && page.ResourcePacks.SearchCommand.ExecutionTask is { IsCompleted: true });
        page.SelectedTabIndex = 0;

        page.Library.EditInstanceName = "Hardcore";
        await page.RenameSelectedInstanceCommand.ExecuteAsync(null);
        Assert.Equal("Hardcore", (await instances.GetByIdAsync(created.Id))!.Name);
        // Expected texts come from the localization service, so the check follows the loaded
        // strings rather than fixed English.
        Assert.Equal(string.Format(text.GetString("InstanceToolsRenameSuccessFormat"), "Hardcore"), page.RenameStatus);

        await page.CreateWorldBackupCommand.ExecuteAsync(null);
        Assert.Equal(text.GetString("InstanceBackupCreatedStatus"), page.BackupStatus);
        // One backup command must yield exactly one managed backup, and the restore command works
        // on the selected backup.
        page.SelectedManagedBackup = Assert.Single(page.ManagedBackups);
        await File.WriteAllTextAsync(level, "after");
        await page.RestoreManagedBackupCommand.ExecuteAsync(null);
        Assert.Equal(text.GetString("InstanceBackupRestoredStatus"), page.BackupStatus);
        Assert.Equal("before", await File.ReadAllTextAsync(level));

        // A crash report that names a mod: the page shows the translated summary and the suspect.
        var mods = Path.Combine(created.GameDirectory, "mods");
        Directory.CreateDirectory(mods);
        // The report names the mod id heavymod, and the checks below expect the page to tie that
        // id to this jar and disable it by adding a .disabled suffix.
        await File.WriteAllTextAsync(Path.Combine(mods, "heavymod-1.0.jar"), "jar");
        Directory.CreateDirectory(Path.Combine(created.GameDirectory, "crash-reports"));
        await File.WriteAllTextAsync(
            Path.Combine(created.GameDirectory, "crash-reports", "crash-2026-12-13_10.00.00-client.txt"),
            "---- Minecraft Crash Report ----\nDescription: Unexpected error\n\njava.lang.OutOfMemoryError: Java heap space\n\tat heavymod.Cache.fill(Cache.java:10)\nSuspected Mod: Heavy Mod (heavymod), Version: 1.0\n");
        await page.RefreshCrashRecoveryCommand.ExecuteAsync(null);
        Assert.Contains(text.GetString("CrashSummaryOutOfMemory"), page.CrashRecoveryStatus);
        Assert.Contains("heavymod-1.0.jar", page.CrashRecoveryStatus);
        Assert.True(page.CanDisableSuspectedMod);
        await page.DisableSuspectedModCommand.ExecuteAsync(null);
        Assert.True(File.Exists(Path.Combine(mods, "heavymod-1.0.jar.disabled")));

        // The first command only marks the delete as pending, and nothing is removed until the
        // confirm command runs.
        page.DeleteSelectedInstanceCommand.Execute(null);
        Assert.True(page.Library.IsDeleteConfirmationPending);
        await page.ConfirmDeleteSelectedInstanceCommand.ExecuteAsync(null);
        Assert.Null(await instances.GetByIdAsync(created.Id));
        Assert.Empty(page.Library.Instances);
        // A tab shown again after the workspace changed reloads for the current instance, here none.
        page.SelectedTabIndex = 2;
        await TestServices.WaitUntilAsync(() => page.ResourcePacks.SelectedInstanceName == "No instance selected");
    });
}
