namespace NovaLauncher.Infrastructure.Configuration;

/// <summary>
/// Bound to the "Launcher" configuration section. Every outside address the launcher calls is a
/// setting here, so each can be pointed at another host.
/// </summary>
public sealed class LauncherOptions
{
    public string VersionManifestUrl { get; set; } = "https://piston-meta.mojang.com/mc/game/version_manifest_v2.json";

    public string AssetsUrl { get; set; } = "https://resources.download.minecraft.net";

    public string FabricMetaUrl { get; set; } = "https://meta.fabricmc.net/v2";

    public string QuiltMetaUrl { get; set; } = "https://meta.quiltmc.org/v3";

    public string ForgeMavenUrl { get; set; } = "https://maven.minecraftforge.net";

    public string NeoForgeMavenUrl { get; set; } = "https://maven.neoforged.net/releases";

    public string ModrinthApiUrl { get; set; } = "https://api.modrinth.com/v2";

    public string CurseForgeApiUrl { get; set; } = "https://api.curseforge.com/v1";

    /// <summary>
    /// CurseForge answers only requests that carry a key; without one the CurseForge half of a
    /// search is skipped with a warning.
    /// </summary>
    public string CurseForgeApiKey { get; set; } = string.Empty;

    public string MicrosoftClientId { get; set; } = string.Empty;

    public string MicrosoftAuthorityUrl { get; set; } = "https://login.microsoftonline.com/consumers/oauth2/v2.0";

    public string XboxUserAuthUrl { get; set; } = "https://user.auth.xboxlive.com/user/authenticate";

    public string XstsAuthUrl { get; set; } = "https://xsts.auth.xboxlive.com/xsts/authorize";

    public string MinecraftServicesUrl { get; set; } = "https://api.minecraftservices.com";

    /// <summary>
    /// The launcher update feed; without one the update check is skipped and logged.
    /// </summary>
    public string UpdateFeedUrl { get; set; } = string.Empty;

    public string TranslationUrl { get; set; } = "https://libretranslate.com/translate";
}
