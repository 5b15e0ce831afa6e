/*
 * Deserializes version JSON files with the web serializer defaults and a converter for argument
 * entries, and folds a profile that inherits from another version onto that parent. ReadAsync
 * throws when a file deserializes to null. Merge combines its inputs into a new record: scalar
 * fields fall back from child to parent, argument lists are concatenated and libraries are
 * de-duplicated by a key that ignores the version. The converter only reads; writing a
 * GameArgument with these options throws.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using NovaLauncher.Domain.Launching;

namespace NovaLauncher.Infrastructure.Launching;

/// <summary>
/// Reads version JSONs and merges a loader profile with the version it inherits from.
/// </summary>
public static class GameVersionJson
{
    /// <summary>
    /// The web defaults match property names without regard to case. Registering the converter here
    /// makes every GameArgument inside any type read through ReadAsync go through
    /// GameArgumentConverter.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        Converters = { new GameArgumentConverter() }
    };

    public static async Task<T> ReadAsync<T>(string path, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(path);
        // A file whose whole content is the JSON literal null deserializes to null and is reported
        // as empty, naming only the file, not the full path.
        return await JsonSerializer.DeserializeAsync<T>(stream, Options, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidDataException($"{Path.GetFileName(path)} is empty.");
    }

    /// <summary>
    /// The child's values win; libraries and arguments are joined, the child's libraries first and
    /// replacing the parent's of the same group, artifact and classifier.
    /// </summary>
    public static GameVersion Merge(GameVersion child, GameVersion parent)
    {
        // Compared without regard to case, so "Org.Foo:bar" and "org.foo:bar" count as the same
        // library.
        var childKeys = child.Libraries.Select(LibraryKey).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The with expression starts from the child, so every property not listed below, such as
        // the id, is the child's alone.
        return child with
        {
            Type = child.Type ?? parent.Type,
            MainClass = child.MainClass ?? parent.MainClass,
            MinecraftArguments = child.MinecraftArguments ?? parent.MinecraftArguments,
            Arguments = child.Arguments is null && parent.Arguments is null
                ? null
                : new GameArguments
                {
                    Game = [.. parent.Arguments?.Game ?? [], .. child.Arguments?.Game ?? []],
                    Jvm = [.. parent.Arguments?.Jvm ?? [], .. child.Arguments?.Jvm ?? []]
                },
            Libraries = [.. child.Libraries, .. parent.Libraries.Where(library => !childKeys.Contains(LibraryKey(library)))],
            AssetIndex = child.AssetIndex ?? parent.AssetIndex,
            Assets = child.Assets ?? parent.Assets,
            Downloads = child.Downloads ?? parent.Downloads,
            JavaVersion = child.JavaVersion ?? parent.JavaVersion
        };
    }

    private static string LibraryKey(GameLibrary library)
    {
        // The @extension is dropped and the version is left out of the key, so a child library
        // replaces the parent's even at another version. "g:a:1.0:natives" gives "g:a:natives" and
        // "g:a:1.0@zip" gives "g:a".
        var parts = library.Name.Split('@')[0].Split(':');
        return parts.Length > 3 ? $"{parts[0]}:{parts[1]}:{parts[3]}" : string.Join(':', parts.Take(2));
    }

    /// <summary>
    /// An argument is a string or { "rules": [...], "value": string or [strings] }.
    /// </summary>
    private sealed class GameArgumentConverter : JsonConverter<GameArgument>
    {
        public override GameArgument Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // A bare string is one argument with no rules, which GameRules.Allows always accepts.
            if (reader.TokenType == JsonTokenType.String)
            {
                return new GameArgument([reader.GetString()!]);
            }

            // ParseValue consumes the whole object and leaves the reader after it, as a
            // converter's Read must.
            using var document = JsonDocument.ParseValue(ref reader);
            var root = document.RootElement;
            // Rules are read with the same options. When the property is absent they are null, and
            // the argument is then unconditional.
            var rules = root.TryGetProperty("rules", out var rulesElement)
                ? rulesElement.Deserialize<List<LaunchRule>>(options)
                : null;
            // The value may be one string or an array of them. A missing value yields no strings,
            // and null items become empty strings.
            IReadOnlyList<string> values = !root.TryGetProperty("value", out var value)
                ? []
                : value.ValueKind == JsonValueKind.Array
                    ? value.EnumerateArray().Select(item => item.GetString() ?? string.Empty).ToList()
                    : [value.GetString() ?? string.Empty];
            return new GameArgument(values, rules);
        }

        /// <summary>
        /// Any attempt to serialize a GameArgument with these options throws.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, GameArgument value, JsonSerializerOptions options) =>
            throw new NotSupportedException("Version JSON arguments are not written.");
    }
}
