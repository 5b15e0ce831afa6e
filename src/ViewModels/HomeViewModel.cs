using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NovaLauncher.App.Services;
using NovaLauncher.Application.Interfaces;
using NovaLauncher.Application.Models;
using NovaLauncher.Domain.Entities;
using NovaLauncher.Domain.Enums;

namespace NovaLauncher.App.ViewModels;

/// <summary>
/// Home page: the profile, version and account pickers, and Install, Repair and Play for the picked
/// profile (a "(New Vanilla)" version first becomes a new profile). The page reloads the three
/// lists through RefreshHomeBackgroundCommand every time it is shown.
/// </summary>
public sealed partial class HomeViewModel : PageViewModelBase
{
    private readonly IInstanceWorkflowService _instanceWorkflowService;
    private readonly IMinecraftVersionCatalogService _versionCatalogService;
    private readonly IAuthenticationService _authenticationService;
    private readonly INavigationService _navigationService;
    private readonly IPlayWorkflowService _playWorkflowService;
    private readonly ILauncherTaskService _launcherTaskService;
    private readonly ILauncherWindowService _launcherWindowService;

    /// <summary>
    /// 1 while the launcher window is hidden for a running game.
    /// </summary>
    private int _isHiddenForGame;

    /// <summary>
    /// Set when a game exits, so a Play that finishes later does not hide the outcome.
    /// </summary>
    private string? _gameExitMessage;

    /// <summary>
    /// Set while a refresh or a picker sync assigns selections, so those assignments do not store a
    /// new launcher-wide selection.
    /// </summary>
    private bool _isApplyingSelection;

    public HomeViewModel(
        IInstanceWorkflowService instanceWorkflowService,
        IMinecraftVersionCatalogService versionCatalogService,
        IAuthenticationService authenticationService,
        INavigationService navigationService,
        IPlayWorkflowService playWorkflowService,
        ILauncherTaskService launcherTaskService,
        ILauncherWindowService launcherWindowService)
        : base("Home", "Pick a profile, a version and an account.")
    {
        _instanceWorkflowService = instanceWorkflowService;
        _versionCatalogService = versionCatalogService;
        _authenticationService = authenticationService;
        _navigationService = navigationService;
        _playWorkflowService = playWorkflowService;
        _launcherTaskService = launcherTaskService;
        _launcherWindowService = launcherWindowService;
        _playWorkflowService.GameExited += OnGameExited;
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
    [NotifyCanExecuteChangedFor(nameof(InstallCommand), nameof(RepairCommand), nameof(PlayCommand))]
    private HomeProfileOption? selectedProfile;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(InstallCommand), nameof(RepairCommand), nameof(PlayCommand))]
    private HomeVersionOption? selectedVersion;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PlayCommand))]
    private HomeAccountOption? selectedAccount;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(InstallCommand), nameof(RepairCommand), nameof(PlayCommand))]
    private bool isBusy;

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
            errors.Add(Localize("Profiles could not be loaded: ", "Không thể tải hồ sơ: ") + ex.Message);
        }

        IReadOnlyList<MinecraftVersionOption> catalogVersions = [];
        try
        {
            catalogVersions = await _versionCatalogService.GetVersionsAsync(includeSnapshots: false, cancellationToken).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            errors.Add(Localize("Minecraft versions could not be loaded: ", "Không thể tải phiên bản Minecraft: ") + ex.Message);
        }

        IReadOnlyList<MinecraftAccount> accounts = [];
        try
        {
            accounts = await _authenticationService.GetAccountsAsync(cancellationToken).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            errors.Add(Localize("Accounts could not be loaded: ", "Không thể tải tài khoản: ") + ex.Message);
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

            // A "(New Vanilla)" version picked earlier stays picked while it is still offered;
            // otherwise the selected profile's own entry is shown.
            SelectedVersion =
                (previousVersion is { IsInstance: false } ? Versions.FirstOrDefault(version => version.Matches(previousVersion)) : null) ??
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
            : string.Format(
                CultureInfo.CurrentCulture,
                Localize(
                    "{0} profile(s), {1} Minecraft version(s), {2} account(s).",
                    "{0} hồ sơ, {1} phiên bản Minecraft, {2} tài khoản."),
                Profiles.Count,
                catalogVersions.Count,
                Accounts.Count);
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

    private bool CanInstall() => !IsBusy && (SelectedVersion is not null || SelectedProfile is not null);

    // A "(New Vanilla)" entry has nothing installed to repair yet.
    private bool CanRepair() => !IsBusy && (SelectedVersion?.IsInstance ?? SelectedProfile is not null);

    private bool CanPlay() => CanInstall() && SelectedAccount is not null;

    [RelayCommand(CanExecute = nameof(CanInstall))]
    private Task InstallAsync() =>
        RunOperationAsync(Localize("Install", "Cài đặt"), async (instance, progress, cancellationToken) =>
        {
            await _playWorkflowService.InstallSelectedAsync(progress, cancellationToken).ConfigureAwait(true);
            return instance.Name + Localize(" is installed.", " đã được cài đặt.");
        });

    [RelayCommand(CanExecute = nameof(CanRepair))]
    private Task RepairAsync() =>
        RunOperationAsync(Localize("Repair", "Sửa chữa"), async (instance, progress, cancellationToken) =>
        {
            await _playWorkflowService.RepairSelectedAsync(progress, cancellationToken).ConfigureAwait(true);
            return instance.Name + Localize(" is repaired.", " đã được sửa chữa.");
        });

    [RelayCommand(CanExecute = nameof(CanPlay))]
    private async Task PlayAsync()
    {
        var accountId = SelectedAccount?.Id;
        _gameExitMessage = null;
        await RunOperationAsync(Localize("Play", "Chơi"), async (instance, progress, cancellationToken) =>
        {
            if (instance.Status != InstanceStatus.Installed)
            {
                await _playWorkflowService.InstallSelectedAsync(progress, cancellationToken).ConfigureAwait(true);
            }

            var step = 0;
            var launchProgress = new Progress<LaunchProgress>(value =>
            {
                step++;
                StatusMessage = $"{value.Stage}: {value.Message}";
                progress.Report(new InstallProgress(value.Stage, value.Message, step, 5, step * 20));
            });

            // Hidden before the start, so a game that exits at once still finds the window hidden.
            Interlocked.Exchange(ref _isHiddenForGame, 1);
            _launcherWindowService.Hide();
            try
            {
                await _playWorkflowService.LaunchSelectedAsync(launchProgress, new MinecraftLaunchOptions(AccountId: accountId), cancellationToken).ConfigureAwait(true);
            }
            catch
            {
                ShowWindowAfterGame();
                throw;
            }

            return instance.Name + Localize(" is running.", " đang chạy.");
        }).ConfigureAwait(true);

        if (_gameExitMessage is { } exitMessage)
        {
            StatusMessage = exitMessage;
        }
    }

    /// <summary>
    /// Makes the picked version the selected profile (creating one for a new vanilla version), runs
    /// the operation in the operation bar, then reloads the lists and shows the outcome.
    /// </summary>
    private async Task RunOperationAsync(
        string title,
        Func<MinecraftInstance, IProgress<InstallProgress>, CancellationToken, Task<string>> operation)
    {
        IsBusy = true;
        string message;
        try
        {
            var result = string.Empty;
            await _launcherTaskService.RunAsync(title, async (progress, cancellationToken) =>
            {
                var instance = await PrepareInstanceAsync(cancellationToken).ConfigureAwait(true);
                result = await operation(instance, progress, cancellationToken).ConfigureAwait(true);
            }).ConfigureAwait(true);
            message = result;
        }
        catch (OperationCanceledException)
        {
            message = title + Localize(" was canceled.", " đã bị hủy.");
        }
        catch (Exception ex)
        {
            message = title + Localize(" failed: ", " thất bại: ") + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }

        await RefreshHomeBackgroundAsync(CancellationToken.None).ConfigureAwait(true);
        StatusMessage = message;
    }

    private async Task<MinecraftInstance> PrepareInstanceAsync(CancellationToken cancellationToken)
    {
        Guid instanceId;
        if (SelectedVersion is { IsInstance: false } newVersion)
        {
            var created = await _instanceWorkflowService.CreateAsync(
                    new InstanceCreateRequest($"Vanilla {newVersion.MinecraftVersion}", newVersion.MinecraftVersion, LoaderType.Vanilla, null, string.Empty),
                    cancellationToken)
                .ConfigureAwait(true);
            // Not canceled once the profile exists: its own entry replaces the "(New Vanilla)" one,
            // so the next click does not create another profile.
            await _instanceWorkflowService.SelectAsync(created.Id, CancellationToken.None).ConfigureAwait(true);
            await RefreshHomeBackgroundAsync(CancellationToken.None).ConfigureAwait(true);
            SelectedVersion = FindProfileVersion(SelectedProfile);
            instanceId = created.Id;
        }
        else
        {
            instanceId = SelectedVersion?.InstanceId ?? SelectedProfile?.Id
                ?? throw new InvalidOperationException(Localize("Pick a profile or a version first.", "Hãy chọn hồ sơ hoặc phiên bản trước."));
            await _instanceWorkflowService.SelectAsync(instanceId, cancellationToken).ConfigureAwait(true);
        }

        return await _instanceWorkflowService.GetByIdAsync(instanceId, cancellationToken).ConfigureAwait(true)
            ?? throw new InvalidOperationException(Localize("The profile no longer exists.", "Hồ sơ không còn tồn tại."));
    }

    private void OnGameExited(object? sender, (int ExitCode, bool HasCrashReport) exit)
    {
        ShowWindowAfterGame();
        _gameExitMessage = exit.ExitCode == 0
            ? Localize("The game has closed.", "Trò chơi đã đóng.")
            : string.Format(
                CultureInfo.CurrentCulture,
                exit.HasCrashReport
                    ? Localize(
                        "The game exited with code {0}. Crash recovery in the instance tools shows the crash report.",
                        "Trò chơi thoát với mã {0}. Khôi phục sự cố trong công cụ hồ sơ hiển thị báo cáo sự cố.")
                    : Localize("The game exited with code {0}.", "Trò chơi thoát với mã {0}."),
                exit.ExitCode);
        StatusMessage = _gameExitMessage;
    }

    private void ShowWindowAfterGame()
    {
        if (Interlocked.Exchange(ref _isHiddenForGame, 0) == 1)
        {
            _launcherWindowService.Show();
        }
    }

    private async Task SelectProfileAsync(HomeProfileOption profile)
    {
        try
        {
            await _instanceWorkflowService.SelectAsync(profile.Id).ConfigureAwait(true);
            StatusMessage = Localize("Selected profile ", "Đã chọn hồ sơ ") + profile.Name + ".";
        }
        catch (Exception ex)
        {
            StatusMessage = string.Format(
                CultureInfo.CurrentCulture,
                Localize("Profile {0} could not be selected: {1}", "Không thể chọn hồ sơ {0}: {1}"),
                profile.Name,
                ex.Message);
        }
    }
}
