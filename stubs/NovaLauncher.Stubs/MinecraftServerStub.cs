// Stand-in for a Minecraft Java server's Server List Ping: a TCP listener on 127.0.0.1 that
// answers the handshake (next state 1), the status request (a status JSON built from the MOTD and
// player counts it was started with) and the ping with the matching pong.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace NovaLauncher.Stubs;

/// <summary>
/// Listens on a free loopback port and serves each accepted connection on its own task: it reads
/// the handshake, answers status requests with one fixed JSON, echoes the ping and closes. Unlike a
/// vanilla server, a handshake asking for login (next state 2) is simply closed. Every status
/// request on a connection is answered, whereas vanilla disconnects on a second one.
/// </summary>
public sealed class MinecraftServerStub : IDisposable
{
    private readonly TcpListener _listener;
    private readonly byte[] _status;
    private readonly Task _acceptLoop;

    private MinecraftServerStub(TcpListener listener, string motd, int online, int max)
    {
        _listener = listener;
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        _status = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
        {
            version = new { name = "1.21.4", protocol = 769 },
            players = new { online, max },
            description = new { text = string.Empty, extra = new[] { new { text = motd } } }
        }));
        _acceptLoop = Task.Run(AcceptLoopAsync);
    }

    public int Port { get; }

    public static MinecraftServerStub Start(string motd, int online, int max)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return new MinecraftServerStub(listener, motd, online, max);
    }

    public void Dispose()
    {
        _listener.Stop();
        try
        {
            _acceptLoop.Wait(TimeSpan.FromSeconds(5));
        }
        catch (AggregateException)
        {
        }
    }

    private async Task AcceptLoopAsync()
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync().ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException or InvalidOperationException)
            {
                return;
            }

            _ = Task.Run(() => ServeAsync(client));
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                var handshake = await ReadPacketAsync(stream).ConfigureAwait(false);
                // Packet 0 ends with the next state; only the status state (1) is served.
                if (handshake[0] != 0x00 || handshake[^1] != 1)
                {
                    return;
                }

                while (true)
                {
                    var packet = await ReadPacketAsync(stream).ConfigureAwait(false);
                    if (packet[0] == 0x00)
                    {
                        var body = new List<byte> { 0x00 };
                        WriteVarInt(body, _status.Length);
                        body.AddRange(_status);
                        await WritePacketAsync(stream, body).ConfigureAwait(false);
                    }
                    else if (packet[0] == 0x01)
                    {
                        await WritePacketAsync(stream, packet.ToList()).ConfigureAwait(false);
                        return;
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException or IndexOutOfRangeException)
            {
                // The client went away or sent something else.
            }
        }
    }

    private static async Task<byte[]> ReadPacketAsync(NetworkStream stream)
    {
        var length = 0;
        for (var shift = 0; shift <= 28; shift += 7)
        {
            var one = new byte[1];
            await stream.ReadExactlyAsync(one).ConfigureAwait(false);
            length |= (one[0] & 0x7f) << shift;
            if ((one[0] & 0x80) == 0)
            {
                break;
            }
        }

        if (length is <= 0 or > 4096)
        {
            throw new IOException("Invalid packet length.");
        }

        var packet = new byte[length];
        await stream.ReadExactlyAsync(packet).ConfigureAwait(false);
        return packet;
    }

    private static async Task WritePacketAsync(NetworkStream stream, List<byte> body)
    {
        var packet = new List<byte>();
        WriteVarInt(packet, body.Count);
        packet.AddRange(body);
        await stream.WriteAsync(packet.ToArray()).ConfigureAwait(false);
    }

    private static void WriteVarInt(List<byte> buffer, int value)
    {
        var remaining = (uint)value;
        while (remaining >= 0x80)
        {
            buffer.Add((byte)(remaining | 0x80));
            remaining >>= 7;
        }

        buffer.Add((byte)remaining);
    }
}
