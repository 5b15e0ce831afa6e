/*
 * Two theme choices; HuTaoDark is value zero, so it is the default.
 */
namespace NovaLauncher.Application.Models;

public enum LauncherThemeMode
{
    HuTaoDark,
    Light
}
