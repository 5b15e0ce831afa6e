namespace NovaLauncher.Application.Models;

public sealed record PendingModpackInstall(
    Guid Id,
    Guid InstanceId,
    string Name,
    CommunityProjectSource Source,
    string ProjectId,
    string Version,
    long RetainedBytes,
    bool CanDiscard,
    bool IsLegacyInstance);
