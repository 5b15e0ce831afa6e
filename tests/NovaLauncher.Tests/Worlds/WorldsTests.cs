/*
 * Checks that the Worlds page lists saves by the LevelName stored in level.dat, retries a canceled
 * first load, imports an exported archive into a new folder that does not clash, and deletes the
 * selected world. WriteWorld builds a minimal save folder with a gzip-compressed level.dat and one
 * region file, which are the two files that export and import count.
 */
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
        // A canceled first load is retried on the next visit.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => worlds.EnsureInitializedAsync(new CancellationToken(true)));
        await worlds.EnsureInitializedAsync();
        var island = Assert.Single(worlds.Worlds);
        Assert.Equal("Sunny Island", island.DisplayName);

        // Export opens a save dialog in the view model, so the service is called as it would be.
        var zip = Path.Combine(services.Root, "island.zip");
        var exported = await services.Get<IWorldManagerService>().ExportWorldAsync(instance, "Island", zip, new Progress<InstallProgress>());
        Assert.Equal(2, exported.FileCount);

        worlds.ImportArchivePath = zip;
        var import = worlds.ImportCommand.ExecuteAsync(null);
        // While the import runs, the refresh command is disabled, so the two cannot overlap.
        Assert.False(worlds.RefreshCommand.CanExecute(null));
        await import;
        // A folder named Island already exists, so the import lands in Island (2), and both worlds
        // show the same level name.
        Assert.Equal("Imported world Island (2) (2 file(s)).", worlds.StatusMessage);
        Assert.Equal(2, worlds.Worlds.Count);
        Assert.All(worlds.Worlds, world => Assert.Equal("Sunny Island", world.Name));

        worlds.SelectedWorld = worlds.Worlds.Single(world => world.FolderName == "Island (2)");
        await worlds.DeleteSelectedCommand.ExecuteAsync(null);
        await worlds.DeleteSelectedCommand.ExecuteAsync(null);
        Assert.Equal("Deleted world Island (2).", worlds.StatusMessage);
        Assert.Equal("Island", Assert.Single(worlds.Worlds).FolderName);
    });

    private static void WriteWorld(MinecraftInstance instance, string folder, string levelName)
    {
        var directory = Path.Combine(instance.GameDirectory, "saves", folder);
        Directory.CreateDirectory(Path.Combine(directory, "region"));
        // level.dat is gzip-compressed; the launcher only writes uncompressed files, so it is packed here.
        var level = Path.Combine(directory, "level.dat");
        // The file is written uncompressed first, then read back and rewritten through GZipStream,
        // so it ends up holding the gzip form of the same NBT bytes.
        NbtSerializer.WriteFile(level, new Dictionary<string, object> { ["Data"] = new Dictionary<string, object> { ["LevelName"] = levelName } });
        var bytes = File.ReadAllBytes(level);
        using (var gzip = new GZipStream(File.Create(level), CompressionLevel.Optimal))
        {
            gzip.Write(bytes);
        }

        // A 4096-byte zero-filled region file gives the save a second file without real chunk
        // data.
        File.WriteAllBytes(Path.Combine(directory, "region", "r.0.0.mca"), new byte[4096]);
    }
}
