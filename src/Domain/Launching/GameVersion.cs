namespace NovaLauncher.Domain.Launching;

/// <summary>
/// A version JSON (versions/{id}/{id}.json): the vanilla one from the version manifest, or a loader
/// profile that inherits from it.
/// </summary>
public sealed record GameVersion
{
    public string Id { get; init; } = string.Empty;

    public string? InheritsFrom { get; init; }

    public string? Type { get; init; }

    public string? MainClass { get; init; }

    /// <summary>
    /// The game arguments of versions before 1.13, one space-separated string.
    /// </summary>
    public string? MinecraftArguments { get; init; }

    public GameArguments? Arguments { get; init; }

    public List<GameLibrary> Libraries { get; init; } = [];

    public AssetIndexInfo? AssetIndex { get; init; }

    public string? Assets { get; init; }

    public Dictionary<string, DownloadInfo>? Downloads { get; init; }

    public JavaVersionInfo? JavaVersion { get; init; }
}

public sealed record GameArguments
{
    public List<GameArgument> Game { get; init; } = [];

    public List<GameArgument> Jvm { get; init; } = [];
}

/// <summary>
/// One entry of arguments.game/jvm: a plain string, or values that apply when the rules allow.
/// </summary>
public sealed record GameArgument(IReadOnlyList<string> Values, IReadOnlyList<LaunchRule>? Rules = null);

public sealed record DownloadInfo
{
    public string? Path { get; init; }

    public string? Sha1 { get; init; }

    public long Size { get; init; }

    public string? Url { get; init; }
}

public sealed record AssetIndexInfo
{
    public string Id { get; init; } = string.Empty;

    public string? Sha1 { get; init; }

    public long Size { get; init; }

    public string Url { get; init; } = string.Empty;
}

public sealed record JavaVersionInfo(int MajorVersion);

/// <summary>
/// assets/indexes/{id}.json: object name → hash and size.
/// </summary>
public sealed record AssetIndexDocument(Dictionary<string, AssetObject> Objects);

public sealed record AssetObject(string Hash, long Size);
