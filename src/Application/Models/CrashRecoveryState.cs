/*
 * Describes the crash state of an instance: a report if there is one, a suspected mod, whether
 * that mod can be disabled, and the backup count.
 */
namespace NovaLauncher.Application.Models;

public sealed record CrashRecoveryState(
    CrashReportInfo? Report,
    SuspectedModInfo? SuspectedMod,
    bool CanDisableSuspectedMod,
    int ManagedBackupCount);

public sealed record CrashReportInfo(Guid Id, string Summary, bool IsResolved);

public sealed record SuspectedModInfo(string Name, string FileName);
