namespace NovaLauncher.Application.Models;

public sealed record MinecraftLaunchOptions(string QuickPlayLogPath, string QuickPlayServer);
