namespace NovaLauncher.Application.Models;

/// <summary>
/// The launcher update feed: the latest version, its package (a zip of the install folder) with
/// its SHA-256 and size in bytes, and its release notes.
/// </summary>
public sealed record LauncherUpdateManifest(
    string Version,
    string PackageUrl = "",
    string Sha256 = "",
    long Size = 0,
    string ReleaseNotes = "",
    string ReleaseNotesUrl = "");
