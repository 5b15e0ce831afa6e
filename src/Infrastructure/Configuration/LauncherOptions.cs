namespace NovaLauncher.Infrastructure.Configuration;

/// <summary>
/// Bound to the "Launcher" configuration section. Every outside address the launcher calls is a
/// setting here, so a test or a developer can point it at another host.
/// </summary>
public sealed class LauncherOptions
{
    public string VersionManifestUrl { get; set; } = "https://piston-meta.mojang.com/mc/game/version_manifest_v2.json";

    public string FabricMetaUrl { get; set; } = "https://meta.fabricmc.net/v2";

    public string QuiltMetaUrl { get; set; } = "https://meta.quiltmc.org/v3";

    public string ForgeMavenUrl { get; set; } = "https://maven.minecraftforge.net";

    public string NeoForgeMavenUrl { get; set; } = "https://maven.neoforged.net/releases";
}
