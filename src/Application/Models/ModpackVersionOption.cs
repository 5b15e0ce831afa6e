/*
 * One selectable modpack version: source id, number, changelog and whether it is current.
 */
namespace NovaLauncher.Application.Models;

public sealed record ModpackVersionOption(
    string SourceVersionId,
    string VersionNumber,
    string Changelog,
    bool IsCurrent);
