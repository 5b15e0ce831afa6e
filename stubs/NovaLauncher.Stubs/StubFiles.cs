// Helpers the stand-ins share for the files they make: zips (jars too) with fixed entry times,
// so equal entries give equal bytes and checksums never change, and hex SHA-1 checksums.
using System.IO.Compression;
using System.Security.Cryptography;

namespace NovaLauncher.Stubs;

internal static class StubFiles
{
    private static readonly DateTimeOffset EntryTime = new(2024, 1, 1, 0, 0, 0, TimeSpan.Zero);

    public static byte[] Zip(params IEnumerable<(string Name, byte[] Data)> entries)
    {
        using var buffer = new MemoryStream();
        using (var archive = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var (name, data) in entries)
            {
                var entry = archive.CreateEntry(name);
                entry.LastWriteTime = EntryTime;
                using var stream = entry.Open();
                stream.Write(data);
            }
        }

        return buffer.ToArray();
    }

    public static string Sha1(byte[] data) => Convert.ToHexStringLower(SHA1.HashData(data));
}
