/*
 * Tests the modpacks page against a stub server that serves search results, pack versions and pack
 * files. It covers installing from search into a new selected instance, checking, pinning and
 * switching versions with rollback on failure, and importing an mrpack over an existing instance,
 * then editing, exporting and rolling it back. It also covers keeping failed installs as pending,
 * resuming or discarding them, and loading again after a canceled first load. Shared helpers build
 * the container with a recording notification service, open a page, run a search-and-install, and
 * list or read files in an instance's game directory.
 */
using System.IO.Compression;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using NovaLauncher.App.Services;
using NovaLauncher.App.ViewModels;
using NovaLauncher.Application.Interfaces;
using NovaLauncher.Application.Models;
using NovaLauncher.Domain.Entities;
using NovaLauncher.Domain.Enums;
using NovaLauncher.Infrastructure.Files;
using NovaLauncher.Stubs;

namespace NovaLauncher.Tests.Modpacks;

public sealed class ModpacksTests
{
    [Fact]
    public async Task InstallFromSearch_MakesSelectedInstance_ThenVersionsCheckPinApply()
    {
        using var stub = StubServer.Start();
        using var services = Services(stub);
        var page = await OpenAsync(services);

        // No instance exists beforehand, so the install itself creates and selects one, taking its
        // name, game version and loader from the pack.
        await InstallFromSearchAsync(page, "skyward", "skyward-pack");
        var instance = (await services.Get<IInstanceWorkflowService>().GetSelectedAsync())!;
        Assert.Equal(("Skyward Pack", "1.20.1", LoaderType.Fabric, "0.16.10"), (instance.Name, instance.MinecraftVersion, instance.LoaderType, instance.LoaderVersion));
        Assert.Equal(["corelib-2.0.0.jar", "fastrender-1.1.0.jar"], Files(instance, "mods"));
        Assert.Equal("Skyward Pack 1.1.0\n", ReadGameFile(instance, "config/skyward.txt"));
        // Both names in the entry are "Skyward Pack" because the new instance takes the pack's
        // name.
        Assert.Equal(["success:Skyward Pack:Skyward Pack"], services.Get<RecordingNotifications>().Calls);
        var modpack = Assert.Single(page.Modpacks);
        // The installed record keeps the Modrinth project id and the exact version id that was
        // installed.
        Assert.Equal(("SkyW4rdP", "skyward-pack-1.1.0"), (modpack.ModrinthProjectId, modpack.SourceVersionId));

        await page.CheckVersionsCommand.ExecuteAsync(null);
        // Versions are listed newest first, and the page preselects 1.0.0, which is not the
        // current version, as the target.
        Assert.Equal(["1.1.0", "1.0.0"], page.AvailableVersions.Select(version => version.VersionNumber));
        Assert.Equal(("1.0.0", "Skyward Pack 1.0.0.", false), (page.SelectedVersion!.VersionNumber, page.SelectedVersion.Changelog, page.SelectedVersion.IsCurrent));

        // A pinned pack refuses another version, in the page and in the service.
        await page.ToggleVersionPinCommand.ExecuteAsync(null);
        Assert.True(page.SelectedModpack!.IsVersionPinned);
        Assert.False(page.CanApplyVersion);
        await Assert.ThrowsAsync<InvalidOperationException>(() => services.Get<ICommunityModpackInstallationService>()
            .ApplyVersionAsync(modpack.Id, "skyward-pack-1.0.0", new Progress<InstallProgress>()));
        // The second toggle removes the pin so the version changes below can run.
        await page.ToggleVersionPinCommand.ExecuteAsync(null);

        // A failed change puts the previous version back: a folder stands where a jar must go.
        var blocker = Directory.CreateDirectory(Path.Combine(instance.GameDirectory, "mods", "fastrender-1.0.0.jar"));
        await page.CheckVersionsCommand.ExecuteAsync(null);
        await page.ApplyVersionCommand.ExecuteAsync(null);
        Assert.StartsWith("Modpack update failed", page.VersionStatus);
        // After the failure the record still says 1.1.0, and the old jar and config are back, so
        // no mix of the two versions is left.
        Assert.Equal("1.1.0", page.SelectedModpack!.Version);
        Assert.True(File.Exists(Path.Combine(instance.GameDirectory, "mods", "fastrender-1.1.0.jar")));
        Assert.Equal("Skyward Pack 1.1.0\n", ReadGameFile(instance, "config/skyward.txt"));

        // With the blocking folder gone, the same change can succeed on the next try.
        blocker.Delete();
        // A successful change backs up the worlds first and leaves no restore point of its own.
        Directory.CreateDirectory(Path.Combine(instance.GameDirectory, "saves", "Sky"));
        // Restore points live in a modpack-restore folder next to the game directory, and the
        // folders found there now are the baseline for the comparison after the change.
        var restorePoints = Path.Combine(Path.GetDirectoryName(instance.GameDirectory)!, "modpack-restore");
        var leftBefore = Directory.GetDirectories(restorePoints);
        await page.CheckVersionsCommand.ExecuteAsync(null);
        await page.ApplyVersionCommand.ExecuteAsync(null);
        var backups = await services.Get<IInstanceBackupService>().GetManagedBackupsAsync(instance.Id);
        Assert.Equal("before modpack version change", Assert.Single(backups).Reason);
        Assert.Equal(leftBefore, Directory.GetDirectories(restorePoints));
        // The record now reads 1.0.0 and keeps 1.1.0 as the previous source version id.
        Assert.Equal(("1.0.0", "skyward-pack-1.1.0"), (page.SelectedModpack!.Version, page.SelectedModpack.PreviousSourceVersionId));
        // corelib is in both versions and stays, while fastrender is swapped from 1.1.0 to 1.0.0.
        Assert.Contains("corelib-2.0.0.jar", Files(instance, "mods"));
        Assert.Contains("fastrender-1.0.0.jar", Files(instance, "mods"));
        Assert.DoesNotContain("fastrender-1.1.0.jar", Files(instance, "mods"));
        Assert.Equal("Skyward Pack 1.0.0\n", ReadGameFile(instance, "config/skyward.txt"));
    }

    [Fact]
    public async Task ImportMrpack_EditMetadata_Export_Rollback()
    {
        using var stub = StubServer.Start();
        using var services = Services(stub);
        // The instance and its own config exist before the import, so the pack lands on an
        // instance that already has user files.
        var instance = await services.CreateSelectedInstanceAsync("Mine", "1.20.1", LoaderType.Fabric, "0.16.10");
        Directory.CreateDirectory(Path.Combine(instance.GameDirectory, "config"));
        // This user config is overwritten by the import, and the rollback at the end must bring
        // "mine" back.
        File.WriteAllText(Path.Combine(instance.GameDirectory, "config", "skyward.txt"), "mine");
        var packPath = Path.Combine(services.Root, "skyward.mrpack");
        using (var http = new HttpClient())
        {
            // The pack is first saved from the stub's file route to a local file, so the import
            // runs from disk.
            File.WriteAllBytes(packPath, await http.GetByteArrayAsync(stub.BaseUrl + "/files/modrinth/skyward-pack-1.0.0/skyward-pack-1.0.0.mrpack"));
        }

        var page = await OpenAsync(services);
        page.ImportPath = packPath;
        await page.ImportCommand.ExecuteAsync(null);
        // If no modpack was recorded, the status message becomes the failure text and shows why.
        Assert.True(page.Modpacks.Count == 1, page.StatusMessage);
        Assert.Equal(["corelib-2.0.0.jar", "fastrender-1.0.0.jar"], Files(instance, "mods"));
        Assert.Equal("Skyward Pack 1.0.0\n", ReadGameFile(instance, "config/skyward.txt"));
        // A file import raises no notification, unlike an install from search.
        Assert.Empty(services.Get<RecordingNotifications>().Calls);

        page.EditName = "My Sky";
        page.EditSummary = "Mine now";
        await page.SaveMetadataCommand.ExecuteAsync(null);
        Assert.Equal(("My Sky", "1.0.0", "Mine now"), (page.SelectedModpack!.Name, page.SelectedModpack.Version, page.SelectedModpack.Summary));

        // Fast Render is known to come from Modrinth, so it is listed by link; the rest is packed.
        var records = new JsonFileStore<List<InstalledMod>>(Path.Combine(Path.GetDirectoryName(instance.GameDirectory)!, "installed-mods.json"));
        await records.WriteAsync([new InstalledMod { Name = "Fast Render", FileName = "fastrender-1.0.0.jar", ModrinthProjectId = "FaStR3nd", ModrinthVersionId = "fastrender-1.0.0" }]);
        page.ExportPath = Path.Combine(services.Root, "out", "mine.mrpack");
        await page.ExportCommand.ExecuteAsync(null);
        using (var archive = ZipFile.OpenRead(page.ExportPath))
        {
            using var index = JsonDocument.Parse(archive.GetEntry("modrinth.index.json")!.Open());
            var file = Assert.Single(index.RootElement.GetProperty("files").EnumerateArray());
            Assert.Equal("mods/fastrender-1.0.0.jar", file.GetProperty("path").GetString());
            // The only indexed file is the jar that has a record, and its download points at the
            // stub's file route for that version.
            Assert.Equal(stub.BaseUrl + "/files/modrinth/fastrender-1.0.0/fastrender-1.0.0.jar", file.GetProperty("downloads")[0].GetString());
            Assert.Equal("My Sky", index.RootElement.GetProperty("name").GetString());
            // The loader version, 0.16.10, comes from the instance and sits under the
            // fabric-loader dependency key.
            Assert.Equal("0.16.10", index.RootElement.GetProperty("dependencies").GetProperty("fabric-loader").GetString());
            // The config and the corelib jar, which has no record, are packed as overrides, while
            // the linked fastrender jar is not.
            Assert.Equal(["overrides/config/skyward.txt", "overrides/mods/corelib-2.0.0.jar"], archive.Entries.Select(entry => entry.FullName).Where(name => name.StartsWith("overrides/")).Order());
        }

        // Rollback removes the modpack record and its mods and puts back the config that was there
        // before the import.
        await page.RollbackCommand.ExecuteAsync(null);
        Assert.Empty(page.Modpacks);
        Assert.Empty(Files(instance, "mods"));
        Assert.Equal("mine", ReadGameFile(instance, "config/skyward.txt"));
    }

    [Fact]
    public async Task FailedInstalls_StayPending_ResumeIntoSameInstance_DiscardKeepsSharedCache()
    {
        using var stub = StubServer.Start();
        using var services = Services(stub);
        var page = await OpenAsync(services);
        var instances = services.Get<IInstanceWorkflowService>();
        // A file where the shared download cache folder belongs makes every pack download fail.
        var cache = Path.Combine(services.Get<IAppDataService>().Paths.SharedDirectory, "modpack-cache");
        File.WriteAllText(cache, string.Empty);

        await InstallFromSearchAsync(page, "cave", "cave-pack");
        await InstallFromSearchAsync(page, "skyward", "skyward-pack");
        // Both installs fail, the status shows the last failure, and each failed install stays
        // listed as pending.
        Assert.StartsWith("Community modpack install failed", page.StatusMessage);
        Assert.Equal(2, page.PendingInstalls.Count);
        // The two pending entries differ by source: the skyward pack comes from Modrinth and the
        // cave pack from CurseForge.
        var skyward = page.PendingInstalls.Single(item => item.Source == CommunityProjectSource.Modrinth);
        var cave = page.PendingInstalls.Single(item => item.Source == CommunityProjectSource.CurseForge);
        Assert.Equal(("Skyward Pack", "SkyW4rdP", "1.1.0", true, false), (skyward.Name, skyward.ProjectId, skyward.Version, skyward.CanDiscard, skyward.IsLegacyInstance));
        // The failed install still created and selected its instance, and its id is kept to show
        // that the resume reuses it.
        var skywardInstanceId = (await instances.GetSelectedAsync())!.Id;
        // The last notification is the skyward failure raised with canResume true.
        Assert.Contains("failure:Skyward Pack:True", services.Get<RecordingNotifications>().Calls.Last());

        // With the blocking file gone, downloads into the cache can work again for the resume.
        File.Delete(cache);
        // The launcher closed after the cut-off run wrote a jar: the resumed install owns it.
        var mods = Directory.CreateDirectory(Path.Combine((await instances.GetByIdAsync(skywardInstanceId))!.GameDirectory, "mods"));
        File.WriteAllText(Path.Combine(mods.FullName, "fastrender-1.1.0.jar"), "cut off");
        page.SelectedPendingInstall = skyward;
        await page.ResumePendingCommand.ExecuteAsync(null);
        Assert.Equal(cave, Assert.Single(page.PendingInstalls));
        // The count stays at two, one instance per failed install, so the resume made no new
        // instance.
        Assert.Equal(2, (await instances.GetInstancesAsync(string.Empty, null)).Count);
        var instance = (await instances.GetSelectedAsync())!;
        Assert.Equal((skywardInstanceId, LoaderType.Fabric), (instance.Id, instance.LoaderType));
        Assert.Equal("Skyward Pack", Assert.Single(page.Modpacks).Name);
        await page.RollbackCommand.ExecuteAsync(null);
        // The rollback also clears the jar written before the resume, so no file from the earlier
        // run is left in mods.
        Assert.Empty(Files(instance, "mods"));

        page.SelectedPendingInstall = cave;
        // The first discard only asks for confirmation, and the second removes the entry.
        await page.DiscardPendingCommand.ExecuteAsync(null);
        Assert.True(page.IsPendingDeleteConfirmation);
        await page.DiscardPendingCommand.ExecuteAsync(null);
        Assert.Empty(page.PendingInstalls);
        // The discard also deleted the cave pack's instance, leaving only skyward's.
        Assert.Equal(skywardInstanceId, Assert.Single(await instances.GetInstancesAsync(string.Empty, null)).Id);
        // The shared cache still holds one downloaded file after the discard.
        Assert.Single(Directory.GetFiles(cache));
    }

    [Fact]
    public async Task EnsureInitialized_LoadsAgain_AfterACanceledFirstLoad()
    {
        using var stub = StubServer.Start();
        using var services = Services(stub);
        await services.CreateSelectedInstanceAsync("Mine", "1.20.1");
        var page = services.Get<ModpacksViewModel>();

        // An already-canceled token makes the first load throw, so the second call must load again
        // instead of treating the page as initialized.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => page.EnsureInitializedAsync(new CancellationToken(true)));
        await page.EnsureInitializedAsync();
        Assert.Equal("Mine", page.SelectedInstanceName);
    }

    /// <summary>
    /// Registers one RecordingNotifications singleton and serves it as the notification service
    /// too, so tests read the calls the page really made. The page is transient, so each Get
    /// returns a new page.
    /// </summary>
    private static TestServices Services(StubServer stub) => new(stub, services => services
        .AddSingleton<RecordingNotifications>()
        .AddSingleton<ILauncherNotificationService>(provider => provider.GetRequiredService<RecordingNotifications>())
        .AddTransient<ModpacksViewModel>());

    private static async Task<ModpacksViewModel> OpenAsync(TestServices services)
    {
        var page = services.Get<ModpacksViewModel>();
        await page.EnsureInitializedAsync();
        return page;
    }

    /// <summary>
    /// Searches, picks the result with exactly this slug, and installs it. Single throws if the
    /// slug is missing or appears twice.
    /// </summary>
    private static async Task InstallFromSearchAsync(ModpacksViewModel page, string query, string slug)
    {
        page.SearchQuery = query;
        await page.SearchCommand.ExecuteAsync(null);
        page.SelectedResult = page.Results.Single(result => result.Slug == slug);
        await page.InstallSelectedCommand.ExecuteAsync(null);
    }

    private static string[] Files(MinecraftInstance instance, string folder)
    {
        var path = Path.Combine(instance.GameDirectory, folder);
        // Returns only the file names, sorted, and an empty array when the folder does not exist,
        // so checks after a rollback work whether or not the folder remains.
        return Directory.Exists(path) ? Directory.GetFiles(path).Select(file => Path.GetFileName(file)).Order().ToArray() : [];
    }

    private static string ReadGameFile(MinecraftInstance instance, string relative) =>
        File.ReadAllText(Path.Combine(instance.GameDirectory, relative));
}

/// <summary>
/// Records the alerts; the real service opens WPF windows.
/// </summary>
internal sealed class RecordingNotifications : ILauncherNotificationService
{
    /// <summary>
    /// Each entry joins the call kind and key arguments with colons, in call order. Failure entries
    /// record canResume instead of the error text.
    /// </summary>
    public List<string> Calls { get; } = [];

    public void ShowModpackInstallSuccess(
        string modpackName,
        string instanceName) => Calls.Add($"success:{modpackName}:{instanceName}");

    public void ShowModpackInstallFailure(
        string modpackName,
        string errorMessage,
        bool canResume = false) => Calls.Add($"failure:{modpackName}:{canResume}");

    public void ShowLauncherUpdateSuccess(
        string? previousVersion,
        string version,
        string? releaseNotes) => Calls.Add("update:" + version);

    public void ShowLauncherCrash(string errorMessage) => Calls.Add("crash");
}
