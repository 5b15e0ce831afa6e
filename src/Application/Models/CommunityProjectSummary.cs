/*
 * Describes one search hit from either service, and Source tells which one. IconUrl may be null,
 * and WebsiteUrl defaults to null.
 */
using NovaLauncher.Domain.Enums;

namespace NovaLauncher.Application.Models;

public sealed record CommunityProjectSummary(
    string ProjectId,
    string Slug,
    string Title,
    string Description,
    ModProjectType ProjectType,
    string Author,
    IReadOnlyList<string> Categories,
    IReadOnlyList<string> Versions,
    int Downloads,
    string? IconUrl,
    CommunityProjectSource Source,
    string? WebsiteUrl = null);
