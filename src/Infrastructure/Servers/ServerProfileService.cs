/*
 * Manages Minecraft server profiles persisted as one JSON list, probes them over the network, and
 * copies them to and from an instance's servers.dat. Every change runs through UpdateAsync, which
 * holds a one-slot semaphore while it reloads the list, applies a callback and writes it back.
 * Plain reads go to the store without that gate. Queries filter with Visible and sort favorites
 * first, and summaries add instance names from the instance workflow service. Pings use the Server
 * List Ping exchange over TcpClient, turn the expected failures into an offline status, and then
 * record each ping time through another update.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using NovaLauncher.Application.Interfaces;
using NovaLauncher.Application.Models;
using NovaLauncher.Domain.Entities;
using NovaLauncher.Infrastructure.Files;
using NovaLauncher.Infrastructure.Nbt;

namespace NovaLauncher.Infrastructure.Servers;

/// <summary>
/// Keeps server profiles in servers.json in the config directory (InstanceId null = global),
/// pings them with the Server List Ping protocol, and mirrors them into an instance's
/// servers.dat (uncompressed NBT: { servers: [ { name, ip } ] }).
/// </summary>
public sealed partial class ServerProfileService(
    IAppDataService appDataService,
    IInstanceWorkflowService instanceWorkflowService) : IServerProfileService
{
    /// <summary>
    /// Used in both directions: omitted from an ip written to servers.dat when the port equals it,
    /// and assumed when an imported ip has no port.
    /// </summary>
    private const int DefaultPort = 25565;
    private const string GlobalDisplay = "All instances";

    /// <summary>
    /// One file holds every profile, global or instance-bound, in a single list.
    /// </summary>
    private readonly JsonFileStore<List<ServerProfileRecord>> _store = new(Path.Combine(appDataService.Paths.ConfigDirectory, "servers.json"));
    /// <summary>
    /// With a single slot, at most one read-modify-write in UpdateAsync runs at a time within this
    /// service object.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Filters with Visible, orders favorites first and then by name, and resolves instance names
    /// in one pass.
    /// </summary>
    public async Task<IReadOnlyList<ServerProfileSummary>> GetServersAsync(
        Guid? instanceId,
        bool includeGlobal,
        CancellationToken cancellationToken = default) =>
        await ToSummariesAsync(await GetOrderedAsync(instanceId, includeGlobal, cancellationToken).ConfigureAwait(false), cancellationToken).ConfigureAwait(false);

    public async Task<ServerProfileSummary> SaveAsync(
        ServerProfileSaveRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Name and address are trimmed after the blank check, so a request containing only spaces
        // is rejected rather than saved empty.
        var name = string.IsNullOrWhiteSpace(request.Name) ? throw new ArgumentException("Enter a name for the server.") : request.Name.Trim();
        var address = string.IsNullOrWhiteSpace(request.Address) ? throw new ArgumentException("Enter the server address.") : request.Address.Trim();
        if (address.Any(char.IsWhiteSpace))
        {
            throw new ArgumentException("The server address must not contain spaces.");
        }

        // The port is checked against the TCP range before the file is touched.
        if (request.Port is < 1 or > 65535)
        {
            throw new ArgumentException("Server port must be between 1 and 65535.");
        }

        // All validation above runs before the gate is taken. Inside the callback an unknown Id
        // throws before WriteAsync, so nothing is written; a request without an Id appends a new
        // record with a fresh Guid.
        var record = await UpdateAsync(records =>
        {
            var record = request.Id is { } id
                ? records.FirstOrDefault(item => item.Id == id) ?? throw MissingServer(id)
                : new ServerProfileRecord { Id = Guid.NewGuid() };
            if (request.Id is null)
            {
                records.Add(record);
            }

            // Every editable field is overwritten, including InstanceId, so a save can move a
            // profile between an instance and global. LastPingAt keeps its previous value.
            record.Name = name;
            record.Address = address;
            record.Port = request.Port;
            record.InstanceId = request.InstanceId;
            record.IsFavorite = request.IsFavorite;
            return record;
        }, cancellationToken).ConfigureAwait(false);
        // The summary is built from the returned record after the gate has been released.
        return (await ToSummariesAsync([record], cancellationToken).ConfigureAwait(false))[0];
    }

    public async Task<ServerProfileSummary> ToggleFavoriteAsync(
        Guid serverId,
        CancellationToken cancellationToken = default)
    {
        var record = await UpdateAsync(records =>
        {
            var record = records.FirstOrDefault(item => item.Id == serverId) ?? throw MissingServer(serverId);
            // Flips the stored flag. Concurrent toggles are serialized by the gate, so two calls
            // restore the original value.
            record.IsFavorite = !record.IsFavorite;
            return record;
        }, cancellationToken).ConfigureAwait(false);
        return (await ToSummariesAsync([record], cancellationToken).ConfigureAwait(false))[0];
    }

    /// <summary>
    /// An id that matches nothing removes zero records without an error, but the list is still
    /// rewritten.
    /// </summary>
    public async Task DeleteAsync(Guid serverId, CancellationToken cancellationToken = default) =>
        await UpdateAsync(records => records.RemoveAll(item => item.Id == serverId), cancellationToken).ConfigureAwait(false);

    public async Task<ServerProfileStatusResult> PingAsync(
        Guid serverId,
        TimeSpan timeout,
        CancellationToken cancellationToken = default)
    {
        // The profile is looked up without the gate, and the ping uses the address and port as
        // stored at that moment.
        var records = await ReadAsync(cancellationToken).ConfigureAwait(false);
        var record = records.FirstOrDefault(item => item.Id == serverId) ?? throw MissingServer(serverId);
        var result = new ServerProfileStatusResult(serverId, await PingEndpointAsync(record.Address, record.Port, timeout, cancellationToken).ConfigureAwait(false));
        await StorePingTimesAsync([result]).ConfigureAwait(false);
        return result;
    }

    public async Task<IReadOnlyList<ServerProfileStatusResult>> PingAllAsync(
        Guid? instanceId,
        bool includeGlobal,
        TimeSpan timeout,
        CancellationToken cancellationToken = default)
    {
        var records = Visible(await ReadAsync(cancellationToken).ConfigureAwait(false), instanceId, includeGlobal).ToList();
        // All pings run concurrently. PingEndpointAsync converts the expected network and parse
        // failures into offline statuses, so one unreachable server does not fail the others.
        // Results keep the order of the records.
        var results = await Task.WhenAll(records.Select(async record =>
            new ServerProfileStatusResult(record.Id, await PingEndpointAsync(record.Address, record.Port, timeout, cancellationToken).ConfigureAwait(false))))
            .ConfigureAwait(false);
        // A single update stores every ping time instead of writing once per server.
        await StorePingTimesAsync(results).ConfigureAwait(false);
        return results;
    }

    public async Task<ServerSyncResult> SyncInstanceServersAsync(
        MinecraftInstance instance,
        CancellationToken cancellationToken = default)
    {
        var gameDirectory = RequireGameDirectory(instance);
        // Global profiles are always included, in the same favorites-then-name order the list
        // shows, and that order becomes the in-game order.
        var servers = await GetOrderedAsync(instance.Id, true, cancellationToken).ConfigureAwait(false);
        // Each entry is a compound with name and ip. The ip omits the default port and brackets a
        // bare IPv6 host when a port is appended, so ::1 on 25566 becomes [::1]:25566 and on 25565
        // stays ::1.
        var entries = servers
            .Select(server => (object)new Dictionary<string, object>
            {
                ["name"] = server.Name,
                ["ip"] = server.Port == DefaultPort ? server.Address : FormatHost(server.Address) + ":" + server.Port
            })
            .ToList();
        // Creates the game directory if it does not exist yet, so syncing works before the first
        // launch.
        Directory.CreateDirectory(gameDirectory);
        var path = Path.Combine(gameDirectory, "servers.dat");
        // The root holds only the servers list, with element type 10 (compound), so the file is
        // rebuilt from the profiles and its earlier contents are replaced.
        NbtSerializer.WriteFile(path, new Dictionary<string, object> { ["servers"] = new NbtList(10, entries) });
        return new ServerSyncResult(entries.Count, path);
    }

    public async Task<ServerImportResult> ImportFromInstanceAsync(
        MinecraftInstance instance,
        CancellationToken cancellationToken = default)
    {
        var path = Path.Combine(RequireGameDirectory(instance), "servers.dat");
        if (!File.Exists(path))
        {
            throw new FileNotFoundException($"The instance has no servers.dat yet ({path}).", path);
        }

        // A missing or non-list servers key imports nothing, and list items that are not compounds
        // are dropped.
        var entries = NbtSerializer.ReadFile(path).GetValueOrDefault("servers") is NbtList list
            ? list.Items.OfType<Dictionary<string, object>>().ToList()
            : [];
        var imported = 0;
        var skipped = 0;
        await UpdateAsync(records =>
        {
            foreach (var entry in entries)
            {
                var ip = (entry.GetValueOrDefault("ip") as string)?.Trim();
                // An entry is skipped when its ip is blank, fails TryParseEndpoint, or matches
                // both the port and the host (case-insensitively) of a profile already visible to
                // this instance, global ones included. Records added earlier in this loop count
                // too, so a duplicate within the file is also skipped.
                if (string.IsNullOrEmpty(ip) || !TryParseEndpoint(ip, out var host, out var port)
                    || Visible(records, instance.Id, true).Any(record => record.Port == port && string.Equals(record.Address, host, StringComparison.OrdinalIgnoreCase)))
                {
                    skipped++;
                    continue;
                }

                // Without a name, the raw ip text becomes the profile name.
                var name = (entry.GetValueOrDefault("name") as string)?.Trim();
                // Imported profiles are bound to this instance, never global, and store the parsed
                // host without brackets.
                records.Add(new ServerProfileRecord
                {
                    Id = Guid.NewGuid(),
                    Name = string.IsNullOrEmpty(name) ? ip : name,
                    Address = host,
                    Port = port,
                    InstanceId = instance.Id
                });
                imported++;
            }

            // The counters are filled by the callback. If the wait for the gate is cancelled, the
            // method throws before returning them.
            return imported;
        }, cancellationToken).ConfigureAwait(false);
        return new ServerImportResult(imported, skipped);
    }

    /// <summary>
    /// One Server List Ping: handshake (next state 1), status request, JSON status, then a
    /// ping/pong for the latency. Any failure or the timeout gives an offline status.
    /// </summary>
    private static async Task<MinecraftServerStatus> PingEndpointAsync(
        string address,
        int port,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        // The caller's token and the timeout cancel one linked token; the catch clauses tell them
        // apart by checking the caller's token.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(timeout);
        var token = timeoutSource.Token;
        try
        {
            using var client = new TcpClient();
            // Brackets are trimmed so that [::1] connects as ::1, while the handshake below still
            // sends the address as stored.
            await client.ConnectAsync(address.Trim('[', ']'), port, token).ConfigureAwait(false);
            var stream = client.GetStream();

            // Handshake body: packet id 0, protocol version -1 (a five-byte VarInt, FF FF FF FF
            // 0F), the address string, the port as a big-endian unsigned short, then next state 1
            // for status. Port 25565 is 0x63DD, so its bytes are 63 DD.
            var handshake = new List<byte>();
            WriteVarInt(handshake, 0x00);
            WriteVarInt(handshake, -1);
            WriteString(handshake, address);
            handshake.Add((byte)(port >> 8));
            handshake.Add((byte)port);
            WriteVarInt(handshake, 1);
            await SendPacketAsync(stream, handshake, token).ConfigureAwait(false);
            // Timing starts just before the empty status request (id 0), so the fallback latency
            // covers that round trip.
            var stopwatch = Stopwatch.StartNew();
            await SendPacketAsync(stream, [0x00], token).ConfigureAwait(false);

            var response = await ReadPacketAsync(stream, token).ConfigureAwait(false);
            var offset = 0;
            // The reply must be packet id 0; its body is a VarInt-prefixed JSON string.
            if (ReadVarInt(response, ref offset) != 0x00)
            {
                throw new InvalidDataException("The server sent an unexpected status packet.");
            }

            var jsonLength = ReadVarInt(response, ref offset);
            // The declared length is clamped to the bytes actually received.
            var json = Encoding.UTF8.GetString(response, offset, Math.Min(jsonLength, response.Length - offset));
            var latency = stopwatch.Elapsed;

            try
            {
                // The ping packet, id 1, carries the current Unix milliseconds as an eight-byte
                // big-endian payload. Latency is replaced only when the pong is exactly id 1
                // followed by the same eight bytes.
                var ping = new List<byte> { 0x01 };
                var payload = new byte[8];
                BinaryPrimitives.WriteInt64BigEndian(payload, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                ping.AddRange(payload);
                stopwatch.Restart();
                await SendPacketAsync(stream, ping, token).ConfigureAwait(false);
                var pong = await ReadPacketAsync(stream, token).ConfigureAwait(false);
                if (pong.Length == 9 && pong[0] == 0x01 && pong.AsSpan(1).SequenceEqual(payload))
                {
                    latency = stopwatch.Elapsed;
                }
            }
            catch (Exception ex) when (ex is IOException or SocketException or InvalidDataException)
            {
                // Some servers close after the status; the status round trip stands for the latency.
            }

            // JSON is parsed only after the socket exchange; malformed JSON raises a JsonException
            // and so yields an offline status.
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            // A missing or non-object players field leaves the default JsonElement, for which
            // ReadInt yields null.
            var players = root.TryGetProperty("players", out var playersElement) && playersElement.ValueKind == JsonValueKind.Object ? playersElement : default;
            // The seventh argument, which Offline fills with the message, stays null for a
            // reachable server.
            return new MinecraftServerStatus(
                true,
                latency,
                ReadInt(players, "online"),
                ReadInt(players, "max"),
                root.TryGetProperty("version", out var version) && version.ValueKind == JsonValueKind.Object && version.TryGetProperty("name", out var versionName)
                    ? StripFormatting(versionName.GetString() ?? string.Empty)
                    : null,
                root.TryGetProperty("description", out var description) ? StripFormatting(FlattenText(description)).Trim() : null,
                null,
                DateTimeOffset.UtcNow);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Cancellation by the caller propagates; only the timeout is turned into a status.
            throw;
        }
        catch (OperationCanceledException)
        {
            // A 5-second timeout reads No answer within 5 s., and 2.5 seconds reads 2.5 s.
            return Offline($"No answer within {timeout.TotalSeconds:0.#} s.");
        }
        catch (Exception ex) when (ex is SocketException or IOException or InvalidDataException or JsonException or InvalidOperationException or ArgumentException)
        {
            // Only the listed exception kinds become offline statuses carrying the exception
            // message; EndOfStreamException from a connection closed early is an IOException and
            // lands here too. Other exceptions propagate.
            return Offline(ex.Message);
        }
    }

    /// <summary>
    /// Latency, player counts, version and description are all null; only the message and the check
    /// time are set.
    /// </summary>
    private static MinecraftServerStatus Offline(string message) =>
        new(false, null, null, null, null, null, message, DateTimeOffset.UtcNow);

    /// <summary>
    /// Returns null when the element is not an object, lacks the property, or holds a value that
    /// does not fit an Int32.
    /// </summary>
    private static int? ReadInt(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.TryGetInt32(out var number) ? number : null;

    /// <summary>
    /// A description is a string or a chat component ({ text, extra: [...] }); only its text is kept.
    /// </summary>
    private static string FlattenText(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.String => element.GetString() ?? string.Empty,
        JsonValueKind.Array => string.Concat(element.EnumerateArray().Select(FlattenText)),
        JsonValueKind.Object =>
            (element.TryGetProperty("text", out var text) ? FlattenText(text) : string.Empty)
            + (element.TryGetProperty("extra", out var extra) ? FlattenText(extra) : string.Empty),
        _ => string.Empty
    };

    /// <summary>
    /// Removes each section sign together with the character after it, so §aHello§r becomes Hello.
    /// </summary>
    private static string StripFormatting(string text) => FormattingCode().Replace(text, string.Empty);

    [GeneratedRegex("§.?")]
    private static partial Regex FormattingCode();

    /// <summary>
    /// Frames a packet as a VarInt body length followed by the body, sent in a single write.
    /// </summary>
    private static async Task SendPacketAsync(
        NetworkStream stream,
        IReadOnlyCollection<byte> body,
        CancellationToken token)
    {
        var packet = new List<byte>();
        WriteVarInt(packet, body.Count);
        packet.AddRange(body);
        await stream.WriteAsync(packet.ToArray(), token).ConfigureAwait(false);
    }

    private static async Task<byte[]> ReadPacketAsync(NetworkStream stream, CancellationToken token)
    {
        // The length VarInt is read one byte at a time straight from the stream; more than five
        // bytes (a shift beyond 28) is rejected.
        var length = 0;
        for (var shift = 0; ; shift += 7)
        {
            if (shift > 28)
            {
                throw new InvalidDataException("The server sent an invalid packet length.");
            }

            var one = new byte[1];
            await stream.ReadExactlyAsync(one, token).ConfigureAwait(false);
            length |= (one[0] & 0x7f) << shift;
            if ((one[0] & 0x80) == 0)
            {
                break;
            }
        }

        // Lengths that are zero, negative or above 2 MiB (2,097,152) are refused before
        // allocating. ReadExactlyAsync then throws EndOfStreamException if the connection closes
        // early.
        if (length is <= 0 or > 2 * 1024 * 1024)
        {
            throw new InvalidDataException("The server sent an invalid packet length.");
        }

        var buffer = new byte[length];
        await stream.ReadExactlyAsync(buffer, token).ConfigureAwait(false);
        return buffer;
    }

    private static void WriteVarInt(List<byte> buffer, int value)
    {
        // Casting to uint makes a negative value finish after five bytes rather than looping on
        // sign extension; 300 encodes as AC 02.
        var remaining = (uint)value;
        while (remaining >= 0x80)
        {
            buffer.Add((byte)(remaining | 0x80));
            remaining >>= 7;
        }

        buffer.Add((byte)remaining);
    }

    /// <summary>
    /// Decodes up to five bytes starting at offset and advances offset past them. Running off the
    /// array, or a fifth byte with its continuation bit set, throws.
    /// </summary>
    private static int ReadVarInt(byte[] data, ref int offset)
    {
        var value = 0;
        for (var shift = 0; shift <= 28; shift += 7)
        {
            if (offset >= data.Length)
            {
                throw new InvalidDataException("The server sent a truncated packet.");
            }

            var current = data[offset++];
            value |= (current & 0x7f) << shift;
            if ((current & 0x80) == 0)
            {
                return value;
            }
        }

        throw new InvalidDataException("The server sent an invalid number.");
    }

    private static void WriteString(List<byte> buffer, string text)
    {
        // Protocol strings use standard UTF-8 with a VarInt byte count, unlike the modified UTF-8
        // used in NBT.
        var bytes = Encoding.UTF8.GetBytes(text);
        WriteVarInt(buffer, bytes.Length);
        buffer.AddRange(bytes);
    }

    /// <summary>
    /// "host", "host:port", "[ipv6]" or "[ipv6]:port"; a bare IPv6 address keeps the default port.
    /// </summary>
    private static bool TryParseEndpoint(string ip, out string host, out int port)
    {
        host = ip;
        port = DefaultPort;
        string? portText = null;
        // [::1]:25570 gives host ::1 and port 25570, [::1] keeps 25565, and a missing closing
        // bracket fails.
        if (ip.StartsWith('['))
        {
            var end = ip.IndexOf(']');
            if (end < 0)
            {
                return false;
            }

            host = ip[1..end];
            portText = end + 1 < ip.Length && ip[end + 1] == ':' ? ip[(end + 2)..] : null;
        }
        else if (ip.Count(c => c == ':') == 1)
        {
            // Only exactly one colon splits host and port, so an unbracketed IPv6 address with
            // several colons stays whole as the host and keeps the default port.
            host = ip[..ip.IndexOf(':')];
            portText = ip[(ip.IndexOf(':') + 1)..];
        }

        // The host must be non-empty, so :25565 fails, and a port text that is not a number in
        // 1..65535, such as abc or 70000, fails too.
        return host.Length > 0 && (portText is null || (int.TryParse(portText, out port) && port is >= 1 and <= 65535));
    }

    /// <summary>
    /// Brackets an address that contains a colon and is not bracketed yet, so a port suffix
    /// appended after it stays separable.
    /// </summary>
    private static string FormatHost(string address) =>
        address.Contains(':') && !address.StartsWith('[') ? $"[{address}]" : address;

    /// <summary>
    /// Global records pass when includeGlobal is set or no instance is given; instance records pass
    /// only for a matching non-null instanceId. With instanceId null, only global records are
    /// returned whatever includeGlobal says.
    /// </summary>
    private static IEnumerable<ServerProfileRecord> Visible(
        IEnumerable<ServerProfileRecord> records,
        Guid? instanceId,
        bool includeGlobal) =>
        records.Where(record => record.InstanceId is null
            ? includeGlobal || instanceId is null
            : instanceId is not null && record.InstanceId == instanceId);

    /// <summary>
    /// Favorites sort first, then names in current-culture, case-insensitive order.
    /// </summary>
    private async Task<List<ServerProfileRecord>> GetOrderedAsync(
        Guid? instanceId,
        bool includeGlobal,
        CancellationToken cancellationToken) =>
        Visible(await ReadAsync(cancellationToken).ConfigureAwait(false), instanceId, includeGlobal)
            .OrderByDescending(record => record.IsFavorite)
            .ThenBy(record => record.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

    /// <summary>
    /// The instance names are read once for all the records.
    /// </summary>
    private async Task<IReadOnlyList<ServerProfileSummary>> ToSummariesAsync(
        IReadOnlyList<ServerProfileRecord> records,
        CancellationToken cancellationToken)
    {
        // The instance list is fetched only if some record is bound to an instance. An id not
        // found there shows as Removed instance, and global records show as All instances.
        var instanceNames = records.Any(record => record.InstanceId is not null)
            ? (await instanceWorkflowService.GetInstancesAsync(string.Empty, null, cancellationToken).ConfigureAwait(false))
                .ToDictionary(instance => instance.Id, instance => instance.Name)
            : new Dictionary<Guid, string>();
        return records
            .Select(record => new ServerProfileSummary(
                record.Id,
                record.Name,
                record.Address,
                record.Port,
                record.InstanceId,
                record.InstanceId is { } instanceId ? instanceNames.GetValueOrDefault(instanceId, "Removed instance") : GlobalDisplay,
                record.LastPingAt,
                record.IsFavorite))
            .ToList();
    }

    private async Task StorePingTimesAsync(IReadOnlyCollection<ServerProfileStatusResult> results) =>
        // The ping already happened, so its time is stored even when the caller cancels now.
        await UpdateAsync(records =>
        {
            // Records deleted since the ping are skipped, and offline results also record their
            // check time.
            foreach (var result in results)
            {
                if (records.FirstOrDefault(record => record.Id == result.ServerId) is { } record)
                {
                    record.LastPingAt = result.Status.CheckedAt;
                }
            }

            // The count only satisfies the result type of UpdateAsync.
            return results.Count;
        }, CancellationToken.None).ConfigureAwait(false);

    /// <summary>
    /// A null from the store becomes an empty list, so callers never receive null.
    /// </summary>
    private async Task<List<ServerProfileRecord>> ReadAsync(CancellationToken cancellationToken) =>
        await _store.ReadAsync(cancellationToken).ConfigureAwait(false) ?? [];

    /// <summary>
    /// Waiting for the gate honours the caller's token, but once change has run the write uses
    /// CancellationToken.None, so a late cancel cannot skip it. The list is reread inside the gate
    /// so that a concurrent update is not overwritten by a stale copy. If change throws, nothing is
    /// written and the gate is still released.
    /// </summary>
    private async Task<T> UpdateAsync<T>(Func<List<ServerProfileRecord>, T> change, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var records = await ReadAsync(cancellationToken).ConfigureAwait(false);
            var result = change(records);
            await _store.WriteAsync(records, CancellationToken.None).ConfigureAwait(false);
            return result;
        }
        finally
        {
            _gate.Release();
        }
    }

    private static string RequireGameDirectory(MinecraftInstance instance)
    {
        ArgumentNullException.ThrowIfNull(instance);
        // A blank game directory is refused before any path is built from it.
        return string.IsNullOrWhiteSpace(instance.GameDirectory)
            ? throw new InvalidOperationException($"The instance '{instance.Name}' has no game directory.")
            : instance.GameDirectory;
    }

    /// <summary>
    /// Formats the id as 32 hex digits without hyphens.
    /// </summary>
    private static InvalidOperationException MissingServer(Guid serverId) => new($"The server {serverId:N} no longer exists.");

    /// <summary>
    /// Serialized shape of one entry in the JSON list.
    /// </summary>
    private sealed class ServerProfileRecord
    {
        public Guid Id { get; set; }

        public string Name { get; set; } = string.Empty;

        public string Address { get; set; } = string.Empty;

        public int Port { get; set; } = DefaultPort;

        public Guid? InstanceId { get; set; }

        public bool IsFavorite { get; set; }

        public DateTimeOffset? LastPingAt { get; set; }
    }
}
