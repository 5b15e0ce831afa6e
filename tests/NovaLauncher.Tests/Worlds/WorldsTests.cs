using System.IO.Compression;
using NovaLauncher.App.ViewModels;
using NovaLauncher.Application.Interfaces;
using NovaLauncher.Application.Models;
using NovaLauncher.Domain.Entities;
using NovaLauncher.Infrastructure.Nbt;

namespace NovaLauncher.Tests.Worlds;

public sealed class WorldsTests
{
    [Fact]
    public void Worlds_ListsByLevelName_ImportsIntoANewFolder_AndDeletes() => AsyncContext.Run(async () =>
    {
        using var services = new TestServices();
        var instance = await services.CreateSelectedInstanceAsync("Survival", "1.21.1");
        WriteWorld(instance, "Island", "Sunny Island");
        var worlds = services.Get<WorldsViewModel>();
        await worlds.EnsureInitializedAsync();
        var island = Assert.Single(worlds.Worlds);
        Assert.Equal("Sunny Island", island.DisplayName);

        // Export opens a save dialog in the view model, so the service is called as it would be.
        var zip = Path.Combine(services.Root, "island.zip");
        var exported = await services.Get<IWorldManagerService>().ExportWorldAsync(instance, "Island", zip, new Progress<InstallProgress>());
        Assert.Equal(2, exported.FileCount);

        worlds.ImportArchivePath = zip;
        await worlds.ImportCommand.ExecuteAsync(null);
        Assert.Equal("Imported world Island (2) (2 file(s)).", worlds.StatusMessage);
        Assert.Equal(2, worlds.Worlds.Count);
        Assert.All(worlds.Worlds, world => Assert.Equal("Sunny Island", world.Name));

        worlds.SelectedWorld = worlds.Worlds.Single(world => world.FolderName == "Island (2)");
        await worlds.DeleteSelectedCommand.ExecuteAsync(null);
        await worlds.DeleteSelectedCommand.ExecuteAsync(null);
        Assert.Equal("Deleted world Island (2).", worlds.StatusMessage);
        Assert.Equal("Island", Assert.Single(worlds.Worlds).FolderName);
    });

    [Fact]
    public async Task Import_RejectsEntriesOutsideTheWorld()
    {
        using var services = new TestServices();
        var instance = await services.CreateSelectedInstanceAsync("Survival", "1.21.1");
        var slip = Path.Combine(services.Root, "slip.zip");
        WriteZip(slip, ("World/level.dat", [1]), ("World/../../escape.txt", [2]));
        await Assert.ThrowsAsync<InvalidDataException>(() => services.Get<IWorldManagerService>().ImportWorldArchiveAsync(instance, slip, new Progress<InstallProgress>()));
        Assert.False(File.Exists(Path.Combine(instance.GameDirectory, "escape.txt")));
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(instance.GameDirectory, "saves")));
    }

    private static void WriteWorld(MinecraftInstance instance, string folder, string levelName)
    {
        var directory = Path.Combine(instance.GameDirectory, "saves", folder);
        Directory.CreateDirectory(Path.Combine(directory, "region"));
        NbtSerializer.WriteFile(
            Path.Combine(directory, "level.dat"),
            new Dictionary<string, object> { ["Data"] = new Dictionary<string, object> { ["LevelName"] = levelName, ["version"] = 19133 } },
            gzip: true);
        File.WriteAllBytes(Path.Combine(directory, "region", "r.0.0.mca"), new byte[4096]);
    }

    private static void WriteZip(string path, params (string Name, byte[] Content)[] entries)
    {
        using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, content) in entries)
        {
            using var stream = archive.CreateEntry(name).Open();
            stream.Write(content);
        }
    }
}
