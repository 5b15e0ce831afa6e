/*
 * Converts between Minecraft's big-endian binary NBT format and nested CLR values. ReadFile loads
 * a file, detects the gzip header, and hands the stream to a recursive ReadPayload that dispatches
 * on tag ids. WriteFile walks a dictionary through WritePayload into a temporary file and then
 * moves it over the target. Both paths code strings with hand-written modified UTF-8 rather than
 * Encoding.UTF8. The reader checks hostile input with a nesting limit, array length caps and
 * exact-length reads. The writer accepts only strings, lists and compounds as named values, plus
 * shorts and ints as raw numbers.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace NovaLauncher.Infrastructure.Nbt;

/// <summary>
/// A list tag: the element type id and the items (CLR values as described on <see cref="NbtSerializer" />).
/// </summary>
public sealed class NbtList(byte elementType, List<object> items)
{
    /// <summary>
    /// On writing, this id is emitted only when Items is not empty; an empty list is written with
    /// element type 0. It is never checked against the actual item types.
    /// </summary>
    public byte ElementType { get; } = elementType;

    /// <summary>
    /// Holds each element's value only, because list elements carry no name or tag byte of their
    /// own.
    /// </summary>
    public List<object> Items { get; } = items;
}

/// <summary>
/// Reads and writes Minecraft's binary NBT (big-endian, Java edition). Tags map to CLR values:
/// byte, short, int, long, float, double, byte[], string, <see cref="NbtList" />,
/// Dictionary&lt;string, object&gt; (compound), int[] and long[]. Writing, for servers.dat, takes
/// compounds, lists and strings and does not compress.
/// </summary>
public static class NbtSerializer
{
    /// <summary>
    /// Ends a compound's member sequence; on the wire it is a lone zero byte with no name.
    /// </summary>
    private const byte EndTag = 0;
    private const byte CompoundTag = 10;

    /// <summary>
    /// Reads the root compound of a file, gzip-compressed (level.dat) or not (servers.dat).
    /// </summary>
    public static Dictionary<string, object> ReadFile(string path)
    {
        var bytes = File.ReadAllBytes(path);
        Stream stream = new MemoryStream(bytes);
        // Gzip streams begin with bytes 1F 8B, so that prefix alone selects decompression;
        // anything else is parsed as raw NBT.
        if (bytes.Length > 2 && bytes[0] == 0x1f && bytes[1] == 0x8b)
        {
            stream = new GZipStream(stream, CompressionMode.Decompress);
        }

        // When gzip is in use, disposing the outer stream also disposes the wrapped MemoryStream.
        using (stream)
        {
            return Read(stream);
        }
    }

    public static void WriteFile(string path, Dictionary<string, object> root)
    {
        // Serializing into a sibling .tmp file first means an exception during writing propagates
        // before the move, so any existing file is left untouched.
        var temporaryPath = path + ".tmp";
        using (var file = File.Create(temporaryPath))
        {
            Write(file, root);
        }

        File.Move(temporaryPath, path, overwrite: true);
    }

    private static Dictionary<string, object> Read(Stream stream)
    {
        // leaveOpen stops the reader from closing the stream, which ReadFile disposes itself.
        using var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true);
        if (reader.ReadByte() != CompoundTag)
        {
            throw new InvalidDataException("The NBT data does not start with a compound tag.");
        }

        // The root's name is read only to advance the stream and is then discarded.
        ReadString(reader);
        return (Dictionary<string, object>)ReadPayload(reader, CompoundTag, 0);
    }

    private static void Write(Stream stream, Dictionary<string, object> root)
    {
        using var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true);
        writer.Write(CompoundTag);
        // The root is always written with an empty name.
        WriteString(writer, string.Empty);
        WritePayload(writer, root);
    }

    private static object ReadPayload(BinaryReader reader, byte type, int depth)
    {
        // Each list element and compound member adds one level, so nesting beyond 512 is rejected
        // before it can exhaust the call stack.
        if (depth > 512)
        {
            throw new InvalidDataException("The NBT data is nested too deeply.");
        }

        switch (type)
        {
            // Tag 1 comes back as an unsigned byte, so a stored -1 reads as 255.
            case 1: return reader.ReadByte();
            case 2: return BinaryPrimitives.ReadInt16BigEndian(ReadExact(reader, 2));
            case 3: return ReadInt(reader);
            case 4: return BinaryPrimitives.ReadInt64BigEndian(ReadExact(reader, 8));
            case 5: return BinaryPrimitives.ReadSingleBigEndian(ReadExact(reader, 4));
            case 6: return BinaryPrimitives.ReadDoubleBigEndian(ReadExact(reader, 8));
            // ReadLength caps the size first, and the buffer from ReadExact is returned as the
            // value.
            case 7: return ReadExact(reader, ReadLength(reader));
            case 8: return ReadString(reader);
            case 9:
                var elementType = reader.ReadByte();
                var count = ReadInt(reader);
                // The initial capacity is clamped so that a forged count such as 2,000,000,000
                // does not preallocate. A negative count yields an empty list because the loop
                // never runs.
                var items = new List<object>(Math.Clamp(count, 0, 4096));
                for (var i = 0; i < count; i++)
                {
                    items.Add(ReadPayload(reader, elementType, depth + 1));
                }

                return new NbtList(elementType, items);
            case CompoundTag:
                var compound = new Dictionary<string, object>();
                // Members are read until a zero tag byte arrives; a repeated name overwrites the
                // earlier value.
                for (var tag = reader.ReadByte(); tag != EndTag; tag = reader.ReadByte())
                {
                    var name = ReadString(reader);
                    compound[name] = ReadPayload(reader, tag, depth + 1);
                }

                return compound;
            case 11:
                var ints = new int[ReadLength(reader)];
                for (var i = 0; i < ints.Length; i++)
                {
                    ints[i] = ReadInt(reader);
                }

                return ints;
            case 12:
                var longs = new long[ReadLength(reader)];
                for (var i = 0; i < longs.Length; i++)
                {
                    longs[i] = BinaryPrimitives.ReadInt64BigEndian(ReadExact(reader, 8));
                }

                return longs;
            default:
                throw new InvalidDataException($"Unknown NBT tag type {type}.");
        }
    }

    private static void WritePayload(BinaryWriter writer, object value)
    {
        // Eight bytes cover the widest number written here; only the first two or four are
        // emitted.
        Span<byte> buffer = stackalloc byte[8];
        switch (value)
        {
            case short s:
                BinaryPrimitives.WriteInt16BigEndian(buffer, s);
                writer.Write(buffer[..2]);
                break;
            case int i:
                BinaryPrimitives.WriteInt32BigEndian(buffer, i);
                writer.Write(buffer[..4]);
                break;
            case string text:
                WriteString(writer, text);
                break;
            case NbtList list:
                // Layout: element type byte, big-endian int count, then each item's payload with
                // no names.
                writer.Write(list.Items.Count == 0 ? EndTag : list.ElementType);
                WritePayload(writer, list.Items.Count);
                foreach (var item in list.Items)
                {
                    WritePayload(writer, item);
                }

                break;
            case Dictionary<string, object> compound:
                foreach (var (name, item) in compound)
                {
                    // Each member is written as tag byte, name, then payload. TypeOf throws for
                    // any value other than a string, list or compound, so a compound cannot carry
                    // bare numbers.
                    writer.Write(TypeOf(item));
                    WriteString(writer, name);
                    WritePayload(writer, item);
                }

                writer.Write(EndTag);
                break;
            default:
                throw new ArgumentException($"The value type {value.GetType().Name} has no NBT tag.");
        }
    }

    private static byte TypeOf(object value) => value switch
    {
        string => 8,
        NbtList => 9,
        Dictionary<string, object> => CompoundTag,
        _ => throw new ArgumentException($"The value type {value.GetType().Name} has no NBT tag.")
    };

    private static int ReadInt(BinaryReader reader) => BinaryPrimitives.ReadInt32BigEndian(ReadExact(reader, 4));

    /// <summary>
    /// Lengths for byte, int and long arrays must fall in 0..67,108,864 (64 Mi elements).
    /// </summary>
    private static int ReadLength(BinaryReader reader)
    {
        var length = ReadInt(reader);
        return length is < 0 or > 64 * 1024 * 1024 ? throw new InvalidDataException("Invalid NBT array length.") : length;
    }

    private static byte[] ReadExact(BinaryReader reader, int count)
    {
        // BinaryReader.ReadBytes returns fewer bytes at end of stream instead of throwing, so this
        // length check turns a truncated file into EndOfStreamException.
        var bytes = reader.ReadBytes(count);
        return bytes.Length == count ? bytes : throw new EndOfStreamException("The NBT data ends early.");
    }

    /// <summary>
    /// NBT strings are Java's modified UTF-8: each UTF-16 unit on its own, so a character outside
    /// the Basic Multilingual Plane is a surrogate pair of three bytes each, and U+0000 is two bytes.
    /// </summary>
    private static string ReadString(BinaryReader reader)
    {
        // The two-byte prefix is read as unsigned, which allows up to 65,535 bytes.
        var length = (ushort)BinaryPrimitives.ReadInt16BigEndian(ReadExact(reader, 2));
        var bytes = ReadExact(reader, length);
        var text = new StringBuilder(length);
        var index = 0;
        while (index < bytes.Length)
        {
            // Lead bytes below 0x80 stand alone, below 0xE0 start a two-byte sequence, and the
            // rest start a three-byte one. For C3 A9, (0xC3 & 0x1F) << 6 = 192 plus 0xA9 & 0x3F =
            // 41 gives 233, U+00E9. Appending each UTF-16 unit separately rebuilds surrogate
            // pairs.
            int lead = bytes[index++];
            text.Append((char)(lead < 0x80 ? lead
                : lead < 0xE0 ? (lead & 0x1F) << 6 | Next()
                : (lead & 0x0F) << 12 | Next() << 6 | Next()));
        }

        return text.ToString();

        // Past the end, ElementAtOrDefault yields 0, so a cut-off sequence adds zero bits instead
        // of throwing.
        int Next() => bytes.ElementAtOrDefault(index++) & 0x3F;
    }

    private static void WriteString(BinaryWriter writer, string text)
    {
        // Only U+0001..U+007F become single bytes. U+0000 falls to the two-byte branch and becomes
        // C0 80, and each surrogate takes the three-byte branch on its own; for example, é (0xE9)
        // becomes C3 A9.
        var bytes = text.SelectMany(character => character is > '\0' and < '\u0080'
                ? new[] { (byte)character }
                : character < '\u0800'
                    ? new[] { (byte)(0xC0 | character >> 6), (byte)(0x80 | character & 0x3F) }
                    : new[] { (byte)(0xE0 | character >> 12), (byte)(0x80 | character >> 6 & 0x3F), (byte)(0x80 | character & 0x3F) })
            .ToArray();
        if (bytes.Length > ushort.MaxValue)
        {
            throw new ArgumentException("An NBT string is limited to 65535 bytes.");
        }

        // The unsigned length is reinterpreted as a short so that WritePayload emits the same two
        // big-endian bytes; 40000 becomes 0x9C40.
        WritePayload(writer, (short)(ushort)bytes.Length);
        writer.Write(bytes);
    }
}
