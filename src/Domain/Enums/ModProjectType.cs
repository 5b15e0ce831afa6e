/*
 * Four project kinds; Mod is the zero value and the default.
 */
namespace NovaLauncher.Domain.Enums;

public enum ModProjectType
{
    Mod,
    ResourcePack,
    ShaderPack,
    Modpack
}
