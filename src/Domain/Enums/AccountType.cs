/*
 * Two account kinds; Offline, value zero, is the default of an unset field.
 */
namespace NovaLauncher.Domain.Enums;

public enum AccountType
{
    Offline,
    Microsoft
}
