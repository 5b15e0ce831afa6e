/*
 * Tells which service a community project came from; CurseForge hits use the numeric id as
 * ProjectId.
 */
namespace NovaLauncher.Application.Models;

public enum CommunityProjectSource
{
    Modrinth,
    CurseForge
}
