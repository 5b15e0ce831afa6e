/*
 * Modrinth project page data: id, title and texts, categories, download count, client and server
 * side strings, optional links and gallery images.
 */
namespace NovaLauncher.Application.Models;

public sealed record ModrinthProjectDetails(
    string ProjectId,
    string Title,
    string? Description,
    string? Body,
    IReadOnlyList<string> Categories,
    int Downloads,
    string ClientSide,
    string ServerSide,
    string? IconUrl,
    string? SourceUrl,
    string? IssuesUrl,
    string? WikiUrl,
    IReadOnlyList<ModrinthGalleryImage> Gallery);
