/*
 * Describes one search: a query, a project type, optional version, loader and category filters, a
 * sort option, and paging by offset and limit.
 */
using NovaLauncher.Domain.Enums;

namespace NovaLauncher.Application.Models;

public sealed record CommunityProjectSearchRequest(
    string Query,
    ModProjectType ProjectType,
    string? MinecraftVersion,
    LoaderType? LoaderType,
    string SortOption,
    string? CategoryFacet,
    int Offset,
    int Limit);
