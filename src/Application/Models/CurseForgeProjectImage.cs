/*
 * Describes one gallery image of a CurseForge project; any of its fields may be null.
 */
namespace NovaLauncher.Application.Models;

public sealed record CurseForgeProjectImage(string? Title, string? Description, string? Url, string? ThumbnailUrl);
