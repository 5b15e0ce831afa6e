using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NovaLauncher.Application.Interfaces;
using NovaLauncher.Application.Models;
using NovaLauncher.Domain.Entities;

namespace NovaLauncher.App.ViewModels;

/// <summary>
/// Home page: the profile, version and account pickers. The page reloads the three lists through
/// RefreshHomeBackgroundCommand every time it is shown.
/// </summary>
public sealed partial class HomeViewModel : PageViewModelBase
{
    private readonly IInstanceWorkflowService _instanceWorkflowService;
    private readonly IMinecraftVersionCatalogService _versionCatalogService;
    private readonly IAuthenticationService _authenticationService;
    private readonly INavigationService _navigationService;

    /// <summary>
    /// Set while a refresh or a picker sync assigns selections, so those assignments do not store a
    /// new launcher-wide selection.
    /// </summary>
    private bool _isApplyingSelection;

    public HomeViewModel(
        IInstanceWorkflowService instanceWorkflowService,
        IMinecraftVersionCatalogService versionCatalogService,
        IAuthenticationService authenticationService,
        INavigationService navigationService)
        : base("Home", "Pick a profile, a version and an account.")
    {
        _instanceWorkflowService = instanceWorkflowService;
        _versionCatalogService = versionCatalogService;
        _authenticationService = authenticationService;
        _navigationService = navigationService;
    }

    /// <summary>
    /// Opens the selected profile's content: resource packs, shader packs, worlds, servers and the
    /// instance tools.
    /// </summary>
    [RelayCommand]
    private void OpenModLibraries() => _navigationService.NavigateTo<ModLibrariesViewModel>();

    public ObservableCollection<HomeProfileOption> Profiles { get; } = [];

    /// <summary>
    /// One entry per profile first, then the vanilla versions of the catalog ("(New Vanilla)").
    /// </summary>
    public ObservableCollection<HomeVersionOption> Versions { get; } = [];

    public ObservableCollection<HomeAccountOption> Accounts { get; } = [];

    [ObservableProperty]
    private HomeProfileOption? selectedProfile;

    [ObservableProperty]
    private HomeVersionOption? selectedVersion;

    [ObservableProperty]
    private HomeAccountOption? selectedAccount;

    [ObservableProperty]
    private string statusMessage = string.Empty;

    [RelayCommand]
    private async Task RefreshHomeBackgroundAsync(CancellationToken cancellationToken)
    {
        var errors = new List<string>();

        IReadOnlyList<InstanceSummary> instances = [];
        MinecraftInstance? selectedInstance = null;
        try
        {
            instances = await _instanceWorkflowService.GetInstancesAsync(string.Empty, null, cancellationToken).ConfigureAwait(true);
            selectedInstance = await _instanceWorkflowService.GetSelectedAsync(cancellationToken).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            errors.Add($"Profiles could not be loaded: {ex.Message}");
        }

        IReadOnlyList<MinecraftVersionOption> catalogVersions = [];
        try
        {
            catalogVersions = await _versionCatalogService.GetVersionsAsync(includeSnapshots: false, cancellationToken).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            errors.Add($"Minecraft versions could not be loaded: {ex.Message}");
        }

        IReadOnlyList<MinecraftAccount> accounts = [];
        try
        {
            accounts = await _authenticationService.GetAccountsAsync(cancellationToken).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            errors.Add($"Accounts could not be loaded: {ex.Message}");
        }

        var previousVersion = SelectedVersion;
        var previousAccountId = SelectedAccount?.Id;

        _isApplyingSelection = true;
        try
        {
            Profiles.Clear();
            foreach (var instance in instances)
            {
                Profiles.Add(HomeProfileOption.FromSummary(instance));
            }

            Versions.Clear();
            foreach (var profile in Profiles)
            {
                Versions.Add(HomeVersionOption.FromProfile(profile));
            }

            foreach (var version in catalogVersions)
            {
                Versions.Add(HomeVersionOption.FromCatalog(version));
            }

            Accounts.Clear();
            foreach (var account in accounts)
            {
                Accounts.Add(HomeAccountOption.FromAccount(account));
            }

            SelectedProfile = selectedInstance is null
                ? null
                : Profiles.FirstOrDefault(profile => profile.Id == selectedInstance.Id);

            // A version picked earlier stays picked while it is still offered; otherwise the
            // selected profile's own entry is shown.
            SelectedVersion =
                (previousVersion is null ? null : Versions.FirstOrDefault(version => version.Matches(previousVersion))) ??
                FindProfileVersion(SelectedProfile);

            SelectedAccount =
                Accounts.FirstOrDefault(account => account.Id == previousAccountId) ??
                Accounts.FirstOrDefault(account => account.IsDefault) ??
                Accounts.FirstOrDefault();
        }
        finally
        {
            _isApplyingSelection = false;
        }

        StatusMessage = errors.Count > 0
            ? string.Join(Environment.NewLine, errors)
            : $"{Profiles.Count} profile(s), {catalogVersions.Count} Minecraft version(s), {Accounts.Count} account(s).";
    }

    partial void OnSelectedProfileChanged(HomeProfileOption? value)
    {
        if (_isApplyingSelection || value is null)
        {
            return;
        }

        _isApplyingSelection = true;
        try
        {
            SelectedVersion = FindProfileVersion(value);
        }
        finally
        {
            _isApplyingSelection = false;
        }

        // Not awaited: SelectProfileAsync reports its own errors in StatusMessage.
        _ = SelectProfileAsync(value);
    }

    partial void OnSelectedVersionChanged(HomeVersionOption? value)
    {
        // Picking a profile's entry in the version list picks that profile too; a new vanilla
        // version leaves the profile picker as it is.
        if (_isApplyingSelection || value is not { IsInstance: true, InstanceId: { } instanceId })
        {
            return;
        }

        var profile = Profiles.FirstOrDefault(option => option.Id == instanceId);
        if (profile is not null && profile != SelectedProfile)
        {
            SelectedProfile = profile;
        }
    }

    private HomeVersionOption? FindProfileVersion(HomeProfileOption? profile)
    {
        return profile is null
            ? null
            : Versions.FirstOrDefault(version => version.IsInstance && version.InstanceId == profile.Id);
    }

    private async Task SelectProfileAsync(HomeProfileOption profile)
    {
        try
        {
            await _instanceWorkflowService.SelectAsync(profile.Id).ConfigureAwait(true);
            StatusMessage = $"Selected profile {profile.Name}.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Profile {profile.Name} could not be selected: {ex.Message}";
        }
    }
}
