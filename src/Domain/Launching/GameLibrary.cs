namespace NovaLauncher.Domain.Launching;

/// <summary>
/// A library of a version JSON: a maven name, its downloads (or a maven repository url, as loader
/// profiles give), OS rules, and for old versions the natives classifiers to extract.
/// </summary>
public sealed record GameLibrary
{
    public string Name { get; init; } = string.Empty;

    public LibraryDownloads? Downloads { get; init; }

    /// <summary>
    /// Maven repository base url (loader profiles); the file path comes from the name.
    /// </summary>
    public string? Url { get; init; }

    public string? Sha1 { get; init; }

    public long Size { get; init; }

    public List<LaunchRule>? Rules { get; init; }

    /// <summary>
    /// OS name (windows, linux, osx) → classifier, e.g. "natives-windows-${arch}".
    /// </summary>
    public Dictionary<string, string>? Natives { get; init; }

    public LibraryExtract? Extract { get; init; }
}

public sealed record LibraryDownloads
{
    public DownloadInfo? Artifact { get; init; }

    public Dictionary<string, DownloadInfo>? Classifiers { get; init; }
}

public sealed record LibraryExtract(List<string>? Exclude);

/// <summary>
/// "allow" or "disallow" when the OS and the features match.
/// </summary>
public sealed record LaunchRule(string Action, OsRule? Os = null, Dictionary<string, bool>? Features = null);

public sealed record OsRule(string? Name = null, string? Arch = null, string? Version = null);
