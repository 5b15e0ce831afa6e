/*
 * Pending modpack install row: id, name, source, project, version, retained byte count, discard
 * and legacy flags.
 */
namespace NovaLauncher.Application.Models;

public sealed record PendingModpackInstall(
    Guid Id,
    string Name,
    CommunityProjectSource Source,
    string ProjectId,
    string Version,
    long RetainedBytes,
    bool CanDiscard,
    bool IsLegacyInstance);
