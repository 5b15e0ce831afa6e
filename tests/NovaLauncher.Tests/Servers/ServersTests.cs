/*
 * Exercises the servers page against a local server stub and a port with nothing listening. It
 * covers retrying a canceled first load, saving servers, marking a favorite, pinging one server
 * and all of them, writing the list into the instance's servers.dat, importing a server added in
 * game, and deleting with confirmation. The servers.dat steps read and write the NBT file
 * directly, so they also check how text is encoded in it.
 */
using System.Net;
using System.Net.Sockets;
using NovaLauncher.App.ViewModels;
using NovaLauncher.Infrastructure.Nbt;
using NovaLauncher.Stubs;

namespace NovaLauncher.Tests.Servers;

public sealed class ServersTests
{
    [Fact]
    public void Servers_AddFavoritePingSyncImportAndDelete_ThroughViewModel() => AsyncContext.Run(async () =>
    {
        // The stub answers status pings with a formatted description, 3 players online and 20 at
        // most.
        using var minecraft = MinecraftServerStub.Start("§aWelcome §lhome", 3, 20);
        var closedPort = ClosedPort();
        using var services = new TestServices();
        var instance = await services.CreateSelectedInstanceAsync("Survival", "1.21.1");
        var servers = services.Get<ServersViewModel>();
        // A canceled first load is retried on the next visit.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => servers.EnsureInitializedAsync(new CancellationToken(true)));
        await servers.EnsureInitializedAsync();
        Assert.Equal("Survival", servers.SelectedInstanceName);

        servers.ServerName = "Home";
        servers.ServerAddress = "127.0.0.1";
        servers.ServerPortText = minecraft.Port.ToString();
        await servers.SaveCommand.ExecuteAsync(null);
        Assert.Equal($"Saved server Home (127.0.0.1:{minecraft.Port}).", servers.StatusMessage);
        servers.ClearFormCommand.Execute(null);
        servers.ServerName = "Attic";
        servers.ServerAddress = "127.0.0.1";
        servers.ServerPortText = closedPort.ToString();
        // The second server is global instead of tied to the instance.
        servers.IsGlobalServer = true;
        await servers.SaveCommand.ExecuteAsync(null);
        // Attic is listed first while there is no favorite, and marking Home as favorite then
        // moves it to the top.
        Assert.Equal(["Attic", "Home"], servers.Servers.Select(server => server.Name));

        servers.SelectedServer = servers.Servers.Single(server => server.Name == "Home");
        await servers.ToggleFavoriteCommand.ExecuteAsync(null);
        Assert.Equal("Marked Home as favorite.", servers.StatusMessage);
        Assert.Equal("Home", servers.Servers[0].Name);

        await servers.PingSelectedCommand.ExecuteAsync(null);
        Assert.StartsWith("Home is online: 3/20 players, ", servers.StatusMessage);
        // The § formatting codes are stripped from the stored description.
        Assert.Equal("Welcome home", servers.SelectedServer!.Description);

        await servers.PingAllCommand.ExecuteAsync(null);
        // Only Home answers, and the closed port counts as offline.
        Assert.Equal("1/2 server(s) online.", servers.StatusMessage);
        Assert.Equal("Offline", servers.Servers.Single(server => server.Name == "Attic").Status);

        await servers.SyncInstanceCommand.ExecuteAsync(null);
        var datPath = Path.Combine(instance.GameDirectory, "servers.dat");
        var synced = (NbtList)NbtSerializer.ReadFile(datPath)["servers"];
        Assert.Equal(
            [$"Home=127.0.0.1:{minecraft.Port}", $"Attic=127.0.0.1:{closedPort}"],
            synced.Items.Cast<Dictionary<string, object>>().Select(entry => $"{entry["name"]}={entry["ip"]}"));

        // servers.dat as the game leaves it: one known server and one added in game.
        synced.Items.Add(new Dictionary<string, object> { ["name"] = "Hub 🎮", ["ip"] = "play.example.net" });
        // Skip(1) drops Home and keeps Attic plus the new entry, written as a list of tag type 10
        // (compound), so the import finds one duplicate and one new server.
        NbtSerializer.WriteFile(datPath, new Dictionary<string, object> { ["servers"] = new NbtList(10, synced.Items.Skip(1).ToList()) });
        // The game's modified UTF-8: the emoji as a surrogate pair of three bytes each.
        Assert.Contains("ED-A0-BC-ED-BE-AE", BitConverter.ToString(File.ReadAllBytes(datPath)));
        await servers.ImportInstanceCommand.ExecuteAsync(null);
        Assert.Equal("Imported 1 server(s), skipped 1 duplicate(s).", servers.StatusMessage);
        var hub = servers.Servers.Single(server => server.Name == "Hub 🎮");
        // An entry without a port gets 25565 and is tied to the instance it came from.
        Assert.Equal((25565, (Guid?)instance.Id), (hub.Port, hub.InstanceId));

        servers.SelectedServer = hub;
        await servers.DeleteSelectedCommand.ExecuteAsync(null);
        // The first delete only asks for confirmation, and the second removes the server.
        await servers.DeleteSelectedCommand.ExecuteAsync(null);
        Assert.Equal("Deleted server Hub 🎮.", servers.StatusMessage);
        Assert.Equal(["Home", "Attic"], servers.Servers.Select(server => server.Name));
    });

    private static int ClosedPort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
