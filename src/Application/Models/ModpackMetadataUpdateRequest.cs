/*
 * Names a modpack by id and gives the name, version and summary to set.
 */
namespace NovaLauncher.Application.Models;

public sealed record ModpackMetadataUpdateRequest(Guid ModpackId, string Name, string Version, string Summary);
