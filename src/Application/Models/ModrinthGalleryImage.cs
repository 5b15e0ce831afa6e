/*
 * Gallery image url with a featured flag and optional title and description.
 */
namespace NovaLauncher.Application.Models;

public sealed record ModrinthGalleryImage(string Url, bool Featured, string? Title, string? Description);
