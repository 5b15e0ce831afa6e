namespace NovaLauncher.Application.Models;

public sealed record LauncherUpdateManifest(string Version);
