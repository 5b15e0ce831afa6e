/*
 * Five loader kinds; Vanilla is the zero value and the default.
 */
namespace NovaLauncher.Domain.Enums;

public enum LoaderType
{
    Vanilla,
    Fabric,
    Forge,
    NeoForge,
    Quilt
}
