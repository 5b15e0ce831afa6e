/*
 * Previous and applied modpack version strings plus the restore point path.
 */
namespace NovaLauncher.Application.Models;

public sealed record ModpackVersionApplyResult(string PreviousVersion, string AppliedVersion, string RestorePointPath);
