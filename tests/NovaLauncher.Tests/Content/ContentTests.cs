/*
 * Tests the mod, resource pack and shader pack flows end to end against a stub server, with fresh
 * services for each test. Each test creates a selected instance, drives the page view model's
 * commands (search, install, refresh, check updates, update, toggle, remove) or the install
 * service, and then checks both the view model's lists and the files under the instance's game
 * directory. The install records are JSON files kept in the instance folder, one level above the
 * game directory. The two helpers change disk state by hand: WriteJar builds a one-entry jar for
 * local import, and MakeOlderPackAsync makes an installed pack look older so that the update check
 * finds something to update.
 */
using System.IO.Compression;
using NovaLauncher.App.ViewModels;
using NovaLauncher.Application.Interfaces;
using NovaLauncher.Application.Models;
using NovaLauncher.Domain.Entities;
using NovaLauncher.Domain.Enums;
using NovaLauncher.Infrastructure.Files;
using NovaLauncher.Stubs;

namespace NovaLauncher.Tests.Content;

public sealed class ContentTests
{
    /// <summary>
    /// The view model tests run their body through AsyncContext.Run, while the tests that use
    /// services directly are plain async methods.
    /// </summary>
    [Fact]
    public void Mods_InstallWithDependency_ImportJar_Update_Disable_Remove() => AsyncContext.Run(async () =>
    {
        // Because of the using declarations, the services are disposed before the stub they were
        // built on.
        using var stub = StubServer.Start();
        using var services = new TestServices(stub);
        // A Fabric 1.0 instance on 1.20.1, so the search and install only accept versions for that
        // game version and loader.
        var instance = await services.CreateSelectedInstanceAsync("Test", "1.20.1", LoaderType.Fabric, "1.0");
        var page = services.Get<ModsViewModel>();
        // The page is initialized before any of its commands run.
        await page.EnsureInitializedAsync();
        var mods = Path.Combine(instance.GameDirectory, "mods");

        page.SearchQuery = "fast";
        await page.SearchCommand.ExecuteAsync(null);
        // Single throws unless the search returned exactly one result with this slug.
        page.SelectedResult = page.Results.Single(result => result.Slug == "fastrender");
        await page.InstallSelectedCommand.ExecuteAsync(null);
        // 1.2.0 is for 1.21.1; 1.1.0 is the newest for 1.20.1 and brings its required library.
        Assert.True(page.InstalledMods.Count == 2, page.StatusMessage);
        Assert.Equal("1.1.0", page.InstalledMods.Single(mod => mod.Name == "Fast Render").VersionNumber);
        Assert.Equal("2.0.0", page.InstalledMods.Single(mod => mod.Name == "Core Lib").VersionNumber);
        // Installed jars are named slug-version.jar, so the two expected files are
        // fastrender-1.1.0.jar and corelib-2.0.0.jar.
        Assert.True(File.Exists(Path.Combine(mods, "fastrender-1.1.0.jar")) && File.Exists(Path.Combine(mods, "corelib-2.0.0.jar")));

        // The jar is built outside the mods folder, and its only entry is a fabric.mod.json that
        // carries the name and version the import should read.
        page.LocalJarPath = WriteJar(services.Root, "cool.jar", "fabric.mod.json", """{"id":"cool","name":"Cool Mod","version":"4.2"}""");
        await page.ImportLocalCommand.ExecuteAsync(null);
        // The imported file keeps its original name, and the page marks it as local.
        var local = page.InstalledMods.Single(mod => mod.FileName == "cool.jar");
        Assert.Equal(("Cool Mod", "4.2", true), (local.Name, local.VersionNumber, local.IsLocal));

        // The record says 1.0.0 is installed, as after an install made before 1.1.0 came out.
        var store = new JsonFileStore<List<InstalledMod>>(Path.Combine(Path.GetDirectoryName(instance.GameDirectory)!, "installed-mods.json"));
        var records = (await store.ReadAsync())!;
        var fastRender = records.Single(mod => mod.Name == "Fast Render");
        // The jar is renamed and the record is rewritten together, so the file on disk and the
        // record both describe 1.0.0.
        File.Move(fastRender.FilePath, Path.Combine(mods, "fastrender-1.0.0.jar"));
        (fastRender.FileName, fastRender.FilePath, fastRender.ModrinthVersionId, fastRender.VersionNumber) =
            ("fastrender-1.0.0.jar", Path.Combine(mods, "fastrender-1.0.0.jar"), "fastrender-1.0.0", "1.0.0");
        await store.WriteAsync(records);
        // Refresh makes the page list the rewritten record before the update check runs.
        await page.RefreshCommand.ExecuteAsync(null);
        await page.CheckUpdatesCommand.ExecuteAsync(null);
        // Only Fast Render may report an update: Core Lib at 2.0.0 and the local jar must not, or
        // Assert.Single fails.
        page.SelectedInstalledMod = Assert.Single(page.InstalledMods, mod => mod.HasUpdate);
        Assert.Equal("1.1.0", page.SelectedInstalledMod.LatestVersionNumber);
        await page.UpdateSelectedCommand.ExecuteAsync(null);
        // The update keeps the record's Id and only changes its version.
        Assert.Equal("1.1.0", page.InstalledMods.Single(mod => mod.Id == fastRender.Id).VersionNumber);
        // The 1.0.0 jar is gone after the update, and exactly three files remain in the folder.
        Assert.Equal(["cool.jar", "corelib-2.0.0.jar", "fastrender-1.1.0.jar"], Directory.GetFiles(mods).Select(Path.GetFileName).Order());

        page.SelectedInstalledMod = page.InstalledMods.Single(mod => mod.Name == "Core Lib");
        // Disabling renames the jar by adding a .disabled suffix rather than deleting it.
        await page.ToggleInstalledCommand.ExecuteAsync(null);
        Assert.False(page.InstalledMods.Single(mod => mod.Name == "Core Lib").IsEnabled);
        Assert.True(File.Exists(Path.Combine(mods, "corelib-2.0.0.jar.disabled")) && !File.Exists(Path.Combine(mods, "corelib-2.0.0.jar")));

        page.SelectedInstalledMod = page.InstalledMods.Single(mod => mod.Name == "Cool Mod");
        // The command runs twice on the same selection, and only the state after the second run is
        // checked.
        await page.RemoveInstalledCommand.ExecuteAsync(null);
        await page.RemoveInstalledCommand.ExecuteAsync(null);
        Assert.DoesNotContain(page.InstalledMods, mod => mod.Name == "Cool Mod");
        Assert.False(File.Exists(Path.Combine(mods, "cool.jar")));
    });

    /// <summary>
    /// This test calls the installation service directly, with no view model involved.
    /// </summary>
    [Fact]
    public async Task Mods_UpdateKeepsDisabledState_CurseForgeChoosesNewestFile_IncompatibleProjectFails()
    {
        using var stub = StubServer.Start();
        using var services = new TestServices(stub);
        var forge = await services.CreateSelectedInstanceAsync("Test", "1.20.1", LoaderType.Forge, "1.0");
        var installer = services.Get<IModInstallationService>();
        // No handler is attached, so progress reports go nowhere.
        var progress = new Progress<InstallProgress>();

        // Fast Render has no Forge version; nothing is written.
        await Assert.ThrowsAsync<InvalidOperationException>(() => installer.InstallFromModrinthAsync(forge, "fastrender", progress));
        Assert.Empty(await installer.GetInstalledModsAsync(forge.Id));

        // The CurseForge project id and display name are passed separately, and exactly one mod
        // may be installed, with no dependencies.
        var caves = Assert.Single((await installer.InstallFromCurseForgeAsync(forge, "1001", "Better Caves", progress)).InstalledMods);
        // File 5002 is the newest file, so the installed jar is better-caves-1.1.0.jar.
        Assert.Equal(("5002", "better-caves-1.1.0.jar"), (caves.CurseForgeFileId, caves.FileName));
        // Installing the newest file leaves nothing to update.
        Assert.Empty(await installer.CheckForUpdatesAsync(forge));

        // A disabled mod stays disabled when it is installed again.
        await installer.SetEnabledAsync(caves.Id, false);
        // Installing again reuses the same record: the Id is unchanged, the mod is still disabled,
        // and the jar keeps its .disabled suffix.
        var again = Assert.Single((await installer.InstallFromCurseForgeAsync(forge, "1001", "Better Caves", progress)).InstalledMods);
        Assert.Equal((caves.Id, false), (again.Id, again.IsEnabled));
        Assert.Equal(["better-caves-1.1.0.jar.disabled"], Directory.GetFiles(Path.Combine(forge.GameDirectory, "mods")).Select(Path.GetFileName));
        Assert.Single(await installer.GetInstalledModsAsync(forge.Id));
    }

    [Fact]
    public void ResourcePacks_InstallFromBothCatalogs_AndUpdate() => AsyncContext.Run(async () =>
    {
        using var stub = StubServer.Start();
        using var services = new TestServices(stub);
        var instance = await services.CreateSelectedInstanceAsync("Test", "1.20.1");
        var page = services.Get<ResourcePacksViewModel>();
        await page.EnsureInitializedAsync();

        // Each query must return exactly one result, which is passed straight to the install
        // command instead of being selected. The two packs follow different naming schemes, one by
        // pack version and one by game version.
        foreach (var (query, fileName) in new[] { ("crispy", "crispy-textures-2.0.zip"), ("faithful", "faithful-lite-1.20.1.zip") })
        {
            page.SearchQuery = query;
            await page.SearchCommand.ExecuteAsync(null);
            await page.InstallResultCommand.ExecuteAsync(Assert.Single(page.Results));
            Assert.True(page.InstalledResourcePacks.Any(pack => pack.FileName == fileName), page.StatusMessage);
        }

        // The helper takes the first record with a Modrinth project id, which here is the crispy
        // pack, so the faithful pack is left untouched.
        await MakeOlderPackAsync(instance, "resourcepacks", "installed-resourcepacks.json", "crispy-textures", "1.0");
        await page.RefreshCommand.ExecuteAsync(null);
        await page.CheckUpdatesCommand.ExecuteAsync(null);
        page.SelectedInstalledResourcePack = Assert.Single(page.InstalledResourcePacks, pack => pack.HasUpdate);
        await page.UpdateSelectedCommand.ExecuteAsync(null);
        Assert.Equal(["crispy-textures-2.0.zip", "faithful-lite-1.20.1.zip"], page.InstalledResourcePacks.Select(pack => pack.FileName).Order());
        // The update deletes the 1.0 zip it replaced.
        Assert.False(File.Exists(Path.Combine(instance.GameDirectory, "resourcepacks", "crispy-textures-1.0.zip")));
    });

    [Fact]
    public void ResourcePacks_FirstLoadCanceled_LoadsOnTheNextVisit() => AsyncContext.Run(async () =>
    {
        using var stub = StubServer.Start();
        using var services = new TestServices(stub);
        await services.CreateSelectedInstanceAsync("Test", "1.20.1");
        // The page is not initialized before this point, so the canceled call below is its first
        // load.
        var page = services.Get<ResourcePacksViewModel>();

        // A token that is already canceled makes the first load throw. The second call must then
        // load again rather than remember the failed attempt.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => page.EnsureInitializedAsync(new CancellationToken(canceled: true)));
        await page.EnsureInitializedAsync();
        // The instance name shows that the second load read the selected instance.
        Assert.Equal("Test", page.SelectedInstanceName);
    });

    [Fact]
    public void ShaderPacks_Install_AndUpdateAll() => AsyncContext.Run(async () =>
    {
        using var stub = StubServer.Start();
        using var services = new TestServices(stub);
        var instance = await services.CreateSelectedInstanceAsync("Test", "1.20.1", LoaderType.Fabric, "1.0");
        var page = services.Get<ShaderPacksViewModel>();
        await page.EnsureInitializedAsync();

        page.SearchQuery = "soft";
        await page.SearchCommand.ExecuteAsync(null);
        await page.InstallResultCommand.ExecuteAsync(Assert.Single(page.Results));
        // SingleOrDefault with ?. turns a failed install into a false check that shows
        // StatusMessage, instead of an exception.
        Assert.True(page.InstalledShaderPacks.SingleOrDefault()?.FileName == "soft-shadows-1.1.zip", page.StatusMessage);

        // Shader pack records use the same record type as resource packs, so the helper works for
        // both.
        await MakeOlderPackAsync(instance, "shaderpacks", "installed-shaderpacks.json", "soft-shadows", "1.0");
        await page.RefreshCommand.ExecuteAsync(null);
        await page.CheckUpdatesCommand.ExecuteAsync(null);
        Assert.Equal("1.1", Assert.Single(page.InstalledShaderPacks).LatestVersionNumber);
        await page.UpdateAllCommand.ExecuteAsync(null);
        Assert.Equal(("soft-shadows-1.1.zip", "1.1"), (page.InstalledShaderPacks.Single().FileName, page.InstalledShaderPacks.Single().VersionNumber));
        // Update all leaves only the new zip in the shaderpacks folder.
        Assert.Equal(["soft-shadows-1.1.zip"], Directory.GetFiles(Path.Combine(instance.GameDirectory, "shaderpacks")).Select(Path.GetFileName));
    });

    /// <summary>
    /// Builds a zip with a single text entry and returns its path.
    /// </summary>
    private static string WriteJar(string folder, string fileName, string entryName, string content)
    {
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, fileName);
        // Create mode opens the file with FileMode.CreateNew, so it throws if the path already
        // exists.
        using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
        // The writer is disposed before the archive, so the entry's text is flushed before the
        // archive is finished, and both happen before the caller gets the path.
        using var writer = new StreamWriter(archive.CreateEntry(entryName).Open());
        writer.Write(content);
        return path;
    }

    /// <summary>
    /// Turns the single recorded pack into an install of <paramref name="version" /> (file and record).
    /// </summary>
    private static async Task MakeOlderPackAsync(
        MinecraftInstance instance,
        string folder,
        string recordsFile,
        string slug,
        string version)
    {
        // The resource pack and shader pack records have the same shape and are stored beside the
        // game directory.
        var store = new JsonFileStore<List<InstalledResourcePackSummary>>(Path.Combine(Path.GetDirectoryName(instance.GameDirectory)!, recordsFile));
        var records = (await store.ReadAsync())!;
        // Callers must have installed a Modrinth pack. If none exists, FindIndex gives -1 and the
        // indexer below throws.
        var index = records.FindIndex(pack => pack.ModrinthProjectId is not null);
        // For example, slug soft-shadows with version 1.0 gives shaderpacks/soft-shadows-1.0.zip.
        var older = Path.Combine(instance.GameDirectory, folder, $"{slug}-{version}.zip");
        File.Move(records[index].FilePath, older);
        // The with expression copies the record, changing its file name, path, version, and a
        // version id of the form slug-version, such as soft-shadows-1.0.
        records[index] = records[index] with { FileName = Path.GetFileName(older), FilePath = older, VersionNumber = version, ModrinthVersionId = $"{slug}-{version}" };
        await store.WriteAsync(records);
    }
}
