/*
 * Holds the project details that ICurseForgeClient.GetProjectAsync returns; Body, IconUrl,
 * WebsiteUrl and GalleryImages may be null.
 */
namespace NovaLauncher.Application.Models;

public sealed record CurseForgeProjectSummary(
    string Title,
    string Description,
    string? Body,
    string Author,
    int Downloads,
    IReadOnlyList<string> Categories,
    IReadOnlyList<string> Versions,
    string? IconUrl,
    string? WebsiteUrl,
    IReadOnlyList<CurseForgeProjectImage>? GalleryImages);
