/*
 * Holds the immutable choices the home screen offers for a profile, a version to launch and an
 * account, each built by a factory that copies fields from an instance summary, catalog entry or
 * account. A version option comes from an existing profile, keeping its id, or from the catalog
 * with no id and a "(New Vanilla)" label.
 */
using NovaLauncher.Application.Models;
using NovaLauncher.Domain.Entities;
using NovaLauncher.Domain.Enums;

namespace NovaLauncher.App.ViewModels;

public sealed record HomeProfileOption(
    Guid Id,
    string Name,
    string MinecraftVersion,
    LoaderType LoaderType,
    string LoaderDisplay,
    InstanceStatus Status)
{
    public string DisplayName => $"{Name}  |  {MinecraftVersion}";

    /// <summary>
    /// Leaves out Id, so two profiles with the same name, version and loader get the same key.
    /// </summary>
    public string IdentityKey => $"{Name}|{MinecraftVersion}|{LoaderType}|{LoaderDisplay}";

    public static HomeProfileOption FromSummary(InstanceSummary summary) =>
        new(summary.Id, summary.Name, summary.MinecraftVersion, summary.LoaderType, summary.LoaderDisplay, summary.Status);
}

public sealed record HomeVersionOption(
    Guid? InstanceId,
    string MinecraftVersion,
    string DisplayName,
    bool IsInstance)
{
    public static HomeVersionOption FromProfile(HomeProfileOption profile) =>
        new(profile.Id, profile.MinecraftVersion, profile.Name, true);

    public static HomeVersionOption FromCatalog(MinecraftVersionOption version) =>
        new(null, version.Id, $"{version.DisplayName} (New Vanilla)", false);

    /// <summary>
    /// Ignores DisplayName, so catalog entries for "1.20.1" and "1.20.1" match, since both
    /// InstanceIds are null.
    /// </summary>
    public bool Matches(HomeVersionOption other) =>
        IsInstance == other.IsInstance &&
        InstanceId == other.InstanceId &&
        MinecraftVersion.Equals(other.MinecraftVersion, StringComparison.OrdinalIgnoreCase);
}

public sealed record HomeAccountOption(
    Guid Id,
    AccountType AccountType,
    string Username,
    bool IsDefault,
    bool IsValid)
{
    public string DisplayName
    {
        get
        {
            // Any type other than Offline is labelled Microsoft.
            var prefix = AccountType == AccountType.Offline ? "Offline" : "Microsoft";
            return IsDefault
                ? $"{Username} ({prefix}, default)"
                : $"{Username} ({prefix})";
        }
    }

    public static HomeAccountOption FromAccount(MinecraftAccount account) =>
        new(account.Id, account.AccountType, account.Username, account.IsDefault, account.IsValid);
}
