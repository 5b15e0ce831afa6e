namespace NovaLauncher.Application.Models;

/// <summary>
/// Quick Play: the log path (relative to the game folder) and the server "host[:port]" to join;
/// AccountId null launches with the default account.
/// </summary>
public sealed record MinecraftLaunchOptions(
    string? QuickPlayLogPath = null,
    string? QuickPlayServer = null,
    Guid? AccountId = null);
