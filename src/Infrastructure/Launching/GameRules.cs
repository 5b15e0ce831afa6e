using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using NovaLauncher.Domain.Launching;

namespace NovaLauncher.Infrastructure.Launching;

/// <summary>
/// The rules of version JSONs: which libraries and arguments apply to this OS and these launch
/// features, the ${name} placeholders, and maven file paths.
/// </summary>
public static partial class GameRules
{
    /// <summary>
    /// The OS name version JSONs use: windows, osx or linux.
    /// </summary>
    public static string CurrentOs =>
        OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "osx" : "linux";

    private static string CurrentArch => RuntimeInformation.OSArchitecture switch
    {
        Architecture.X86 => "x86",
        Architecture.Arm64 => "arm64",
        _ => "x86_64"
    };

    /// <summary>
    /// No rules allow; otherwise the last matching rule decides, and nothing matching disallows.
    /// A rule matches when its OS fields and every feature it names match.
    /// </summary>
    public static bool Allows(
        IReadOnlyList<LaunchRule>? rules,
        string osName,
        IReadOnlyDictionary<string, bool>? features = null)
    {
        if (rules is null || rules.Count == 0)
        {
            return true;
        }

        var allowed = false;
        foreach (var rule in rules.Where(rule => Matches(rule, osName, features)))
        {
            allowed = rule.Action.Equals("allow", StringComparison.OrdinalIgnoreCase);
        }

        return allowed;
    }

    /// <summary>
    /// Replaces each ${name} whose name has a value; unknown placeholders stay as they are.
    /// </summary>
    public static string Substitute(string text, IReadOnlyDictionary<string, string> values) =>
        Placeholder().Replace(text, match => values.TryGetValue(match.Groups[1].Value, out var value) ? value : match.Value);

    /// <summary>
    /// "group:artifact:version[:classifier][@ext]" → "group/path/artifact/version/artifact-version[-classifier].ext".
    /// </summary>
    public static string MavenPath(string name)
    {
        var extension = "jar";
        if (name.IndexOf('@') is var at and >= 0)
        {
            extension = name[(at + 1)..];
            name = name[..at];
        }

        var parts = name.Split(':');
        if (parts.Length < 3)
        {
            throw new InvalidDataException($"The library name '{name}' is not a maven name.");
        }

        var classifier = parts.Length > 3 ? "-" + parts[3] : string.Empty;
        return $"{parts[0].Replace('.', '/')}/{parts[1]}/{parts[2]}/{parts[1]}-{parts[2]}{classifier}.{extension}";
    }

    private static bool Matches(LaunchRule rule, string osName, IReadOnlyDictionary<string, bool>? features)
    {
        if (rule.Os is { } os &&
            ((os.Name is { } name && !name.Equals(osName, StringComparison.OrdinalIgnoreCase)) ||
             (os.Arch is { } arch && !arch.Equals(CurrentArch, StringComparison.OrdinalIgnoreCase)) ||
             (os.Version is { } version && !Regex.IsMatch(Environment.OSVersion.Version.ToString(), version))))
        {
            return false;
        }

        return rule.Features is null ||
               rule.Features.All(feature => (features?.GetValueOrDefault(feature.Key) ?? false) == feature.Value);
    }

    [GeneratedRegex(@"\$\{([^}]+)\}")]
    private static partial Regex Placeholder();
}
