/*
 * Serializes one object of type T to a JSON file and back, using the web defaults (camel-case
 * names), indented output and enums written as their names. A semaphore held by each store
 * instance lets only one of its reads or writes run at a time, so a read through this store never
 * overlaps a write through it.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NovaLauncher.Infrastructure.Files;

/// <summary>
/// Reads and writes one JSON document; writes go to a temporary file first and replace the old
/// one, so a crash mid-write leaves the previous document intact.
/// </summary>
public sealed class JsonFileStore<T>(string filePath) where T : class
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Guards only this object; two stores built for the same path do not share it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public async Task<T?> ReadAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!File.Exists(filePath))
            {
                // A missing file yields null rather than an exception.
                return null;
            }

            await using var stream = File.OpenRead(filePath);
            return await JsonSerializer.DeserializeAsync<T>(stream, Options, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task WriteAsync(T value, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
            // File.Create truncates any .tmp left from an earlier write, and the target is
            // replaced only after the stream is closed and the JSON fully written.
            var temporaryPath = filePath + ".tmp";
            await using (var stream = File.Create(temporaryPath))
            {
                await JsonSerializer.SerializeAsync(stream, value, Options, cancellationToken).ConfigureAwait(false);
            }

            File.Move(temporaryPath, filePath, overwrite: true);
        }
        finally
        {
            _gate.Release();
        }
    }
}
