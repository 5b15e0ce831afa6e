/*
 * Game version id with its release type; the display name is just the id.
 */
namespace NovaLauncher.Application.Models;

public sealed record MinecraftVersionOption(string Id, string ReleaseType)
{
    public string DisplayName => Id;
}
