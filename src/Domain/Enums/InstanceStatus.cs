/*
 * Three instance states; NotInstalled is the zero value and so the default.
 */
namespace NovaLauncher.Domain.Enums;

public enum InstanceStatus
{
    NotInstalled,
    Installed,
    NeedsRepair
}
