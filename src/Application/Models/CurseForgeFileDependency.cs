/*
 * Describes one file dependency; RelationType uses the codes listed on CurseForgeFile.
 */
namespace NovaLauncher.Application.Models;

public sealed record CurseForgeFileDependency(int ModId, int RelationType);
