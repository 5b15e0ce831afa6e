/*
 * New and current launcher version strings with the release notes text and url.
 */
namespace NovaLauncher.Application.Models;

public sealed record PendingLauncherUpdate(
    string Version,
    string CurrentVersion,
    string ReleaseNotes,
    string ReleaseNotesUrl);
