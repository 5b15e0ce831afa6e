/*
 * Names the instance that a community modpack install produced, with its Minecraft version and
 * loader.
 */
namespace NovaLauncher.Application.Models;

public sealed record CommunityModpackInstallResult(
    Guid InstanceId,
    string InstanceName,
    string MinecraftVersion,
    string LoaderDisplay);
