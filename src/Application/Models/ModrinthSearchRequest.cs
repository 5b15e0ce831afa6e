/*
 * Search inputs; by default sort is "relevance", no loader or category, offset zero and limit 20.
 */
using NovaLauncher.Domain.Enums;

namespace NovaLauncher.Application.Models;

public sealed record ModrinthSearchRequest(
    string Query,
    ModProjectType ProjectType,
    string? MinecraftVersion,
    LoaderType? Loader = null,
    string Sort = "relevance",
    string? Category = null,
    int Offset = 0,
    int Limit = 20);
