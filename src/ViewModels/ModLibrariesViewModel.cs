/*
 * Runs one workspace page that hosts child view models for an instance library and for seven tabs:
 * community modpacks, mods, resource packs and shader packs, then worlds, servers and a
 * pending-modpack list. It adds rename, world-backup and crash-recovery actions for the selected
 * instance. When the library child changes its selection, OnLibraryPropertyChanged re-queries
 * commands and, after a short debounce, runs ChooseInstance. ChooseInstance calls
 * RefreshWorkspaceCoreAsync, which reloads the library, force-reloads the active tab and rebuilds
 * crash-recovery state. Tabs load lazily by index, community tabs re-search at most every five
 * minutes unless their results are empty, and search-query edits are debounced per command. Backup
 * and crash-recovery commands are gated by shared busy flags and by the launcher task service's
 * running state.
 */
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NovaLauncher.App.Localization;
using NovaLauncher.App.Services;
using NovaLauncher.Application.Interfaces;
using NovaLauncher.Application.Models;
using Microsoft.Win32;
using NovaLauncher.Domain.Entities;

namespace NovaLauncher.App.ViewModels;

public sealed partial class ModLibrariesViewModel : PageViewModelBase
{
    private readonly ISettingsService _settingsService;
    private readonly IInstanceWorkflowService _instanceWorkflowService;
    private readonly IInstanceBackupService _instanceBackupService;
    private readonly ILauncherTaskService _launcherTasks;
    private readonly ICrashRecoveryService _crashRecoveryService;
    private readonly ILocalizationService _localizationService;
    private readonly CrashRecoveryTextFormatter _crashRecoveryTextFormatter;
    /// <summary>
    /// Minimum age of a community tab's last search before RefreshCommunityCategoryAsync runs it
    /// again, provided that tab already shows results.
    /// </summary>
    private static readonly TimeSpan CommunityRefreshInterval = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Source for the pending delayed auto-select. It is cancelled and replaced on each new
    /// selection, so only the latest pick survives the 120 ms delay.
    /// </summary>
    private CancellationTokenSource? _instanceSelectionCancellation;
    /// <summary>
    /// Instance id that was last picked explicitly or through the workspace.
    /// OnLibraryPropertyChanged skips auto-selecting when the new selection equals it, so a
    /// selection set by this class doesn't start ChooseInstance again.
    /// </summary>
    private Guid? _lastAutoSelectedInstanceId;
    /// <summary>
    /// Set while RefreshWorkspaceCoreAsync runs, so selection changes raised by the library reload
    /// don't start an auto-select.
    /// </summary>
    private bool _isRefreshingWorkspace;
    /// <summary>
    /// Once a workspace refresh has happened, this stays set for the object's lifetime. From then
    /// on, any tab's first load goes through its RefreshCommand rather than EnsureInitializedAsync.
    /// </summary>
    private bool _workspaceRefreshed;
    /// <summary>
    /// Time of the last successful community search, keyed by tab index 0 to 3. A workspace refresh
    /// clears it so every community tab searches again.
    /// </summary>
    private readonly Dictionary<int, DateTimeOffset> _lastCommunityRefreshAt = new();
    /// <summary>
    /// Tab indexes whose child view model has loaded. An index is added only after a load succeeds
    /// and is removed when a load throws.
    /// </summary>
    private readonly HashSet<int> _initializedTabs = new();
    /// <summary>
    /// One debounce source per search command. A newer query edit cancels and replaces the older
    /// source, so only the last edit in a burst searches.
    /// </summary>
    private readonly Dictionary<IAsyncRelayCommand, CancellationTokenSource> _searchDebounces = new();
    /// <summary>
    /// Keeps InitializeActiveCategoryAsync from re-reading settings on every tab switch.
    /// RefreshWorkspaceCoreAsync still reloads them each time it runs.
    /// </summary>
    private bool _preferencesInitialized;

    /// <summary>
    /// Backups of the selected instance. The list is cleared and refilled by
    /// RefreshManagedBackupsAsync, and its items are replaced in place when the language changes.
    /// </summary>
    public ObservableCollection<ManagedInstanceBackupViewModel> ManagedBackups { get; } = new();

    /// <summary>
    /// Changing the selected backup re-queries the restore command, so an empty list (selection
    /// null) disables restore.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RestoreManagedBackupCommand))]
    private ManagedInstanceBackupViewModel? selectedManagedBackup;

    [ObservableProperty]
    private string backupStatus = string.Empty;

    [ObservableProperty]
    private bool isBackupBusy;

    [ObservableProperty]
    private bool isRenameBusy;

    [ObservableProperty]
    private string renameStatus = string.Empty;

    [ObservableProperty]
    private CrashRecoveryState? crashRecovery;

    [ObservableProperty]
    private string crashRecoveryStatus = string.Empty;

    [ObservableProperty]
    private bool isCrashRecoveryBusy;

    [ObservableProperty]
    private int selectedTabIndex;

    /// <summary>
    /// Raw scroll-line setting, copied from settings after clamping. The view reads it through
    /// ModLibraryScrollLineCount.
    /// </summary>
    [ObservableProperty]
    private int modLibraryScrollLines = 1;

    /// <summary>
    /// Stores the services and child view models, then attaches every handler this class relies on.
    /// Install progress is watched on five children (all but Servers). Instant search is watched on
    /// the four community tabs. The remaining handlers cover library selection, launcher task
    /// state, community modpack installs and language changes.
    /// </summary>
    public ModLibrariesViewModel(
        LibraryViewModel library,
        ModsViewModel mods,
        ModpacksViewModel modpacks,
        ResourcePacksViewModel resourcePacks,
        ShaderPacksViewModel shaderPacks,
        WorldsViewModel worlds,
        ServersViewModel servers,
        ISettingsService settingsService,
        IInstanceWorkflowService instanceWorkflowService,
        IInstanceBackupService instanceBackupService,
        ICrashRecoveryService crashRecoveryService,
        ILocalizationService localizationService,
        CrashRecoveryTextFormatter crashRecoveryTextFormatter,
        ILauncherTaskService launcherTasks)
        : base("Mod Libraries", "Manage profiles, mods, packs, worlds, servers, and modpacks from one workspace.")
    {
        _settingsService = settingsService;
        _instanceWorkflowService = instanceWorkflowService;
        _instanceBackupService = instanceBackupService;
        _launcherTasks = launcherTasks;
        _crashRecoveryService = crashRecoveryService;
        _localizationService = localizationService;
        _crashRecoveryTextFormatter = crashRecoveryTextFormatter;
        Library = library;
        Mods = mods;
        Modpacks = modpacks;
        ResourcePacks = resourcePacks;
        ShaderPacks = shaderPacks;
        Worlds = worlds;
        Servers = servers;
        ObserveInstallProgress(Mods);
        ObserveInstallProgress(Modpacks);
        ObserveInstallProgress(ResourcePacks);
        ObserveInstallProgress(ShaderPacks);
        ObserveInstallProgress(Worlds);
        ObserveInstantSearch(Modpacks, nameof(ModpacksViewModel.SearchQuery), () => Modpacks.SearchCommand);
        ObserveInstantSearch(Mods, nameof(ModsViewModel.SearchQuery), () => Mods.SearchCommand);
        ObserveInstantSearch(ResourcePacks, nameof(ResourcePacksViewModel.SearchQuery), () => ResourcePacks.SearchCommand);
        ObserveInstantSearch(ShaderPacks, nameof(ShaderPacksViewModel.SearchQuery), () => ShaderPacks.SearchCommand);
        Library.PropertyChanged += OnLibraryPropertyChanged;
        _launcherTasks.PropertyChanged += OnLauncherTasksPropertyChanged;
        Modpacks.CommunityModpackInstalled += OnCommunityModpackInstalledAsync;
        _localizationService.LanguageChanged += OnLanguageChanged;
    }

    public LibraryViewModel Library { get; }

    public ModsViewModel Mods { get; }
    public ModpacksViewModel Modpacks { get; }
    public ResourcePacksViewModel ResourcePacks { get; }
    public ShaderPacksViewModel ShaderPacks { get; }
    public WorldsViewModel Worlds { get; }
    public ServersViewModel Servers { get; }

    /// <summary>
    /// Base gate for every crash-recovery command: a selected instance and no recovery action in
    /// progress. These computed properties are raised by hand from NotifyCrashRecoveryCommands.
    /// </summary>
    public bool CanUseCrashRecovery => Library.SelectedInstance is not null && !IsCrashRecoveryBusy;

    public bool CanDisableSuspectedMod => CanUseCrashRecovery && (CrashRecovery?.CanDisableSuspectedMod ?? false);

    /// <summary>
    /// Comparing a null state with zero yields false, so the restore is disabled until a state
    /// reports at least one managed backup.
    /// </summary>
    public bool CanRestoreLatestCrashBackup => CanUseCrashRecovery && CrashRecovery?.ManagedBackupCount > 0;

    /// <summary>
    /// True while any of the five observed children shows an install. The children raise the
    /// matching property names, which ObserveInstallProgress forwards.
    /// </summary>
    public bool IsInstallProgressVisible =>
        Mods.IsInstallProgressVisible ||
        Modpacks.IsInstallProgressVisible ||
        ResourcePacks.IsInstallProgressVisible ||
        ShaderPacks.IsInstallProgressVisible ||
        Worlds.IsInstallProgressVisible;

    /// <summary>
    /// Takes the percent of the first visible child, in the order mods, modpacks, resource packs,
    /// shader packs, worlds. For example, if modpacks shows 40 and worlds shows 90, the result is
    /// 40; with none visible it is 0.
    /// </summary>
    public double InstallProgressPercent =>
        Mods.IsInstallProgressVisible ? Mods.ProgressPercent :
        Modpacks.IsInstallProgressVisible ? Modpacks.ProgressPercent :
        ResourcePacks.IsInstallProgressVisible ? ResourcePacks.ProgressPercent :
        ShaderPacks.IsInstallProgressVisible ? ShaderPacks.ProgressPercent :
        Worlds.IsInstallProgressVisible ? Worlds.ProgressPercent : 0;

    /// <summary>
    /// Plain auto-properties with no change notification. Their values are only stored and handed
    /// back here.
    /// </summary>
    public double CommunityModpacksScrollOffset { get; set; }
    public double CommunityModsScrollOffset { get; set; }
    public double CommunityResourcePacksScrollOffset { get; set; }
    public double CommunityShaderPacksScrollOffset { get; set; }
    public double PageScrollOffset { get; set; }
    /// <summary>
    /// Clamps the line count into 1 to 20, so a stored 0 becomes 1 and 50 becomes 20.
    /// </summary>
    public int ModLibraryScrollLineCount => Math.Clamp(ModLibraryScrollLines, 1, 20);

    public async Task RefreshPreferencesAsync(CancellationToken cancellationToken = default)
    {
        // ConfigureAwait(true) keeps the continuation on the captured context, so the observable
        // property below is set there, as with every awaited call in this class.
        var settings = await _settingsService.GetAsync(cancellationToken).ConfigureAwait(true);
        ModLibraryScrollLines = Math.Clamp(settings.ModLibraryScrollLines, 1, 20);
        _preferencesInitialized = true;
    }

    /// <summary>
    /// Runs on each tab switch and page show. It loads preferences once, makes sure the library is
    /// loaded, follows a changed saved selection with a full workspace refresh, and then loads and
    /// refreshes the active tab.
    /// </summary>
    public async Task InitializeActiveCategoryAsync(CancellationToken cancellationToken = default)
    {
        if (!_preferencesInitialized)
        {
            await RefreshPreferencesAsync(cancellationToken).ConfigureAwait(true);
        }

        await Library.EnsureInitializedAsync(cancellationToken).ConfigureAwait(true);
        // A profile selected elsewhere (Home, Library) since the page was last shown is followed.
        if (await _instanceWorkflowService.GetSelectedAsync(cancellationToken).ConfigureAwait(true) is { } saved &&
            saved.Id != Library.SelectedInstance?.Id)
        {
            // The id is recorded before the refresh, so the selection change raised when the
            // library reloads matches it and doesn't queue another ChooseInstance.
            _lastAutoSelectedInstanceId = saved.Id;
            await RefreshWorkspaceCoreAsync(saved.Id).ConfigureAwait(true);
            await RefreshManagedBackupsAsync(CancellationToken.None).ConfigureAwait(true);
        }

        // After a workspace refresh above, the active tab is already marked loaded, so this
        // returns at once and only the category refresh runs.
        await EnsureTabInitializedAsync(SelectedTabIndex, forceRefresh: false, cancellationToken).ConfigureAwait(true);
        await RefreshActiveCategoryAsync(cancellationToken).ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task ChooseInstanceAsync()
    {
        if (Library.SelectedInstance is null || !Library.SelectCommand.CanExecute(null))
        {
            return;
        }

        // The id is captured before SelectCommand runs, because the command or the reload that
        // follows may replace Library.SelectedInstance.
        var selectedInstanceId = Library.SelectedInstance.Id;
        _lastAutoSelectedInstanceId = selectedInstanceId;
        await Library.SelectCommand.ExecuteAsync(null);
        await RefreshWorkspaceCoreAsync(selectedInstanceId);
        await RefreshManagedBackupsAsync(CancellationToken.None).ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task CreateInstanceAsync()
    {
        if (!Library.CreateInstanceCommand.CanExecute(null))
        {
            return;
        }

        await Library.CreateInstanceCommand.ExecuteAsync(null);
        await RefreshWorkspaceCoreAsync(Library.SelectedInstance?.Id);
    }

    [RelayCommand(CanExecute = nameof(CanRenameSelectedInstance))]
    private async Task RenameSelectedInstanceAsync(CancellationToken cancellationToken)
    {
        var selected = Library.SelectedInstance;
        // The name is trimmed before use, so "  Survival  " is saved as "Survival", and a name of
        // only spaces is rejected.
        var requestedName = Library.EditInstanceName.Trim();
        if (selected is null || string.IsNullOrWhiteSpace(requestedName))
        {
            return;
        }

        IsRenameBusy = true;
        try
        {
            // A profile missing from the service throws here. The catch below turns that into the
            // localized failure status, like any other update error.
            var profile = await _instanceWorkflowService.GetByIdAsync(selected.Id, cancellationToken).ConfigureAwait(true)
                ?? throw new InvalidOperationException(Text("InstanceToolsRenameMissingProfile"));
            var request = new InstanceUpdateRequest(
                requestedName,
                profile.MinecraftVersion,
                profile.LoaderType,
                profile.LoaderVersion,
                profile.Description,
                profile.JavaRuntimeId);

            var updated = await _instanceWorkflowService.UpdateAsync(profile.Id, request, cancellationToken).ConfigureAwait(true);
            // The reload replaces the instance items, so the renamed one is found again by id and
            // its stored name is written back into the edit box.
            await Library.LoadCommand.ExecuteAsync(null);
            Library.SelectedInstance = Library.Instances.FirstOrDefault(item => item.Id == updated.Id);
            Library.EditInstanceName = updated.Name;
            RenameStatus = string.Format(CultureInfo.CurrentCulture, Text("InstanceToolsRenameSuccessFormat"), updated.Name);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            RenameStatus = string.Format(CultureInfo.CurrentCulture, Text("InstanceToolsRenameFailedFormat"), ex.Message);
        }
        finally
        {
            IsRenameBusy = false;
        }
    }

    [RelayCommand]
    private void DeleteSelectedInstance()
    {
        if (Library.DeleteSelectedConfigurationCommand.CanExecute(null))
        {
            Library.DeleteSelectedConfigurationCommand.Execute(null);
        }
    }

    [RelayCommand]
    private async Task ConfirmDeleteSelectedInstanceAsync()
    {
        if (!Library.ConfirmDeleteSelectedConfigurationCommand.CanExecute(null))
        {
            return;
        }

        await Library.ConfirmDeleteSelectedConfigurationCommand.ExecuteAsync(null);
        await RefreshWorkspaceAsync();
    }

    [RelayCommand]
    private void CancelDeleteSelectedInstance()
    {
        if (Library.CancelDeleteSelectedConfigurationCommand.CanExecute(null))
        {
            Library.CancelDeleteSelectedConfigurationCommand.Execute(null);
        }
    }

    [RelayCommand]
    private async Task RefreshWorkspaceAsync()
    {
        await RefreshWorkspaceCoreAsync(Library.SelectedInstance?.Id).ConfigureAwait(true);
    }

    /// <summary>
    /// Full reload for one instance, in this order: preferences, the library list, reselection, and
    /// a forced load of the active tab. Then come the community refresh and the crash-recovery
    /// state. The flag set first suppresses auto-select while the library raises selection changes.
    /// </summary>
    private async Task RefreshWorkspaceCoreAsync(Guid? preferredSelectedInstanceId)
    {
        _isRefreshingWorkspace = true;
        try
        {
            await RefreshPreferencesAsync().ConfigureAwait(true);
            await Library.LoadCommand.ExecuteAsync(null);
            // If the preferred id is not in the reloaded list, the current selection is kept
            // rather than cleared.
            if (preferredSelectedInstanceId is { } selectedId)
            {
                Library.SelectedInstance =
                    Library.Instances.FirstOrDefault(instance => instance.Id == selectedId)
                    ?? Library.SelectedInstance;
            }

            // Clearing loaded tabs and search timestamps makes every tab, and the next community
            // search, reload for the new instance instead of serving the old one.
            _initializedTabs.Clear();
            _workspaceRefreshed = true;
            _lastCommunityRefreshAt.Clear();
            await EnsureTabInitializedAsync(SelectedTabIndex, forceRefresh: true, CancellationToken.None).ConfigureAwait(true);
            await RefreshActiveCategoryAsync().ConfigureAwait(true);
            await RefreshCrashRecoveryAsync(CancellationToken.None).ConfigureAwait(true);
        }
        finally
        {
            _isRefreshingWorkspace = false;
            CreateWorldBackupCommand.NotifyCanExecuteChanged();
            RestoreManagedBackupCommand.NotifyCanExecuteChanged();
            OpenBackupFolderCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Tab map: 0 modpacks, 1 mods, 2 resource packs, 3 shader packs, 6 pending modpacks. Indexes 4
    /// and 5 (worlds, servers) have no extra refresh here.
    /// </summary>
    public async Task RefreshActiveCategoryAsync(CancellationToken cancellationToken = default)
    {
        switch (SelectedTabIndex)
        {
            case 0:
                await RefreshCommunityCategoryAsync(0, Modpacks.Results.Count, Modpacks.SearchCommand, cancellationToken).ConfigureAwait(true);
                break;
            case 1:
                await RefreshCommunityCategoryAsync(1, Mods.Results.Count, Mods.SearchCommand, cancellationToken).ConfigureAwait(true);
                break;
            case 2:
                await RefreshCommunityCategoryAsync(2, ResourcePacks.Results.Count, ResourcePacks.SearchCommand, cancellationToken).ConfigureAwait(true);
                break;
            case 3:
                await RefreshCommunityCategoryAsync(3, ShaderPacks.Results.Count, ShaderPacks.SearchCommand, cancellationToken).ConfigureAwait(true);
                break;
            case 6:
                await Modpacks.RefreshPendingListAsync().ConfigureAwait(true);
                break;
        }
    }

    /// <summary>
    /// Loads a tab's child view model once, or again when forced. Index 6 shares the modpacks child
    /// with index 0, so loading either one loads that same child.
    /// </summary>
    private async Task EnsureTabInitializedAsync(int tabIndex, bool forceRefresh, CancellationToken cancellationToken)
    {
        if (!forceRefresh && _initializedTabs.Contains(tabIndex))
        {
            return;
        }

        // After a workspace refresh a tab reloads, as its first load may belong to the previous
        // instance.
        forceRefresh |= _workspaceRefreshed;
        // The index is recorded only on success. On failure it is removed and the error rethrown,
        // so the next visit tries the load again.
        try
        {
            switch (tabIndex)
            {
                case 0:
                case 6:
                    if (forceRefresh)
                    {
                        await Modpacks.RefreshCommand.ExecuteAsync(null).ConfigureAwait(true);
                    }
                    else
                    {
                        await Modpacks.EnsureInitializedAsync(cancellationToken).ConfigureAwait(true);
                    }
                    break;
                case 1:
                    if (forceRefresh)
                    {
                        await Mods.RefreshCommand.ExecuteAsync(null).ConfigureAwait(true);
                    }
                    else
                    {
                        await Mods.EnsureInitializedAsync(cancellationToken).ConfigureAwait(true);
                    }
                    break;
                case 2:
                    if (forceRefresh)
                    {
                        await ResourcePacks.RefreshCommand.ExecuteAsync(null).ConfigureAwait(true);
                    }
                    else
                    {
                        await ResourcePacks.EnsureInitializedAsync(cancellationToken).ConfigureAwait(true);
                    }
                    break;
                case 3:
                    if (forceRefresh)
                    {
                        await ShaderPacks.RefreshCommand.ExecuteAsync(null).ConfigureAwait(true);
                    }
                    else
                    {
                        await ShaderPacks.EnsureInitializedAsync(cancellationToken).ConfigureAwait(true);
                    }
                    break;
                case 4:
                    if (forceRefresh)
                    {
                        await Worlds.RefreshCommand.ExecuteAsync(null).ConfigureAwait(true);
                    }
                    else
                    {
                        await Worlds.EnsureInitializedAsync(cancellationToken).ConfigureAwait(true);
                    }
                    break;
                case 5:
                    if (forceRefresh)
                    {
                        await Servers.RefreshCommand.ExecuteAsync(null).ConfigureAwait(true);
                    }
                    else
                    {
                        await Servers.EnsureInitializedAsync(cancellationToken).ConfigureAwait(true);
                    }
                    break;
            }

            _initializedTabs.Add(tabIndex);
        }
        catch
        {
            _initializedTabs.Remove(tabIndex);
            throw;
        }
    }

    /// <summary>
    /// Runs a tab's search unless one is already running or the tab has results from a search under
    /// five minutes old. For example, with 20 results searched at 10:00, a visit at 10:03 is
    /// skipped and one at 10:06 searches.
    /// </summary>
    private async Task RefreshCommunityCategoryAsync(
        int tabIndex,
        int resultCount,
        IAsyncRelayCommand searchCommand,
        CancellationToken cancellationToken)
    {
        if (searchCommand.IsRunning)
        {
            return;
        }

        if (resultCount > 0 &&
            _lastCommunityRefreshAt.TryGetValue(tabIndex, out var lastRefreshAt) &&
            DateTimeOffset.UtcNow - lastRefreshAt < CommunityRefreshInterval)
        {
            return;
        }

        // Polls up to ten times, 250 ms apart (about 2.5 s), for the command to become executable.
        // If it never does, the method returns without recording a timestamp, so the next visit
        // tries again.
        for (var attempt = 0; attempt < 10; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (searchCommand.CanExecute(null))
            {
                await searchCommand.ExecuteAsync(null).ConfigureAwait(true);
                _lastCommunityRefreshAt[tabIndex] = DateTimeOffset.UtcNow;
                return;
            }

            await Task.Delay(250, cancellationToken).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Forwards the two install properties of each observed child to this object's aggregate
    /// properties. The ModsViewModel names are used as plain strings, so this works for any child
    /// that raises properties with those same names.
    /// </summary>
    private void ObserveInstallProgress(INotifyPropertyChanged source)
    {
        source.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName is nameof(ModsViewModel.ProgressPercent) or nameof(ModsViewModel.IsInstallProgressVisible))
            {
                OnPropertyChanged(nameof(IsInstallProgressVisible));
                OnPropertyChanged(nameof(InstallProgressPercent));
            }
        };
    }

    [RelayCommand]
    private async Task RefreshManagedBackupsAsync(CancellationToken cancellationToken)
    {
        ManagedBackups.Clear();
        if (Library.SelectedInstance is null)
        {
            BackupStatus = Text("InstanceBackupSelectProfileStatus");
            return;
        }

        var backups = await _instanceBackupService.GetManagedBackupsAsync(Library.SelectedInstance.Id, cancellationToken).ConfigureAwait(true);
        foreach (var backup in backups)
        {
            ManagedBackups.Add(new ManagedInstanceBackupViewModel(backup, FormatBackupDisplayName(backup)));
        }

        SelectedManagedBackup = ManagedBackups.FirstOrDefault();
        // The count status set here is overwritten by the create and restore commands, which set
        // their own result text right after calling this method.
        BackupStatus = string.Format(
            CultureInfo.CurrentCulture,
            Text("InstanceBackupCountFormat"),
            ManagedBackups.Count,
            2);
    }

    [RelayCommand]
    private async Task RefreshCrashRecoveryAsync(CancellationToken cancellationToken)
    {
        var instance = await GetSelectedInstanceAsync(cancellationToken).ConfigureAwait(true);
        if (instance is null)
        {
            CrashRecovery = null;
            CrashRecoveryStatus = Text("CrashRecoverySelectProfile");
            NotifyCrashRecoveryCommands();
            return;
        }

        try
        {
            CrashRecovery = await _crashRecoveryService.GetStateAsync(instance, cancellationToken).ConfigureAwait(true);
            CrashRecoveryStatus = _crashRecoveryTextFormatter.FormatState(CrashRecovery);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            CrashRecovery = null;
            CrashRecoveryStatus = string.Format(
                CultureInfo.CurrentCulture,
                Text("CrashRecoveryLoadFailedFormat"),
                ex.Message);
        }

        NotifyCrashRecoveryCommands();
    }

    [RelayCommand(CanExecute = nameof(CanDisableSuspectedMod))]
    private async Task DisableSuspectedModAsync(CancellationToken cancellationToken)
    {
        var instance = await GetSelectedInstanceAsync(cancellationToken).ConfigureAwait(true);
        if (instance is null || CrashRecovery?.Report is null)
        {
            return;
        }

        await RunCrashRecoveryActionAsync(
                token => _crashRecoveryService.DisableSuspectedModAsync(instance, CrashRecovery.Report.Id, token),
                cancellationToken)
            .ConfigureAwait(true);
        await Mods.RefreshCommand.ExecuteAsync(null).ConfigureAwait(true);
    }

    [RelayCommand(CanExecute = nameof(CanUseCrashRecovery))]
    private async Task EnableSafeModeAsync(CancellationToken cancellationToken)
    {
        var instance = await GetSelectedInstanceAsync(cancellationToken).ConfigureAwait(true);
        if (instance is null)
        {
            return;
        }

        await RunCrashRecoveryActionAsync(
                token => _crashRecoveryService.EnableSafeModeAsync(instance, token),
                cancellationToken)
            .ConfigureAwait(true);
        await Mods.RefreshCommand.ExecuteAsync(null).ConfigureAwait(true);
        await RefreshManagedBackupsAsync(CancellationToken.None).ConfigureAwait(true);
    }

    [RelayCommand(CanExecute = nameof(CanRestoreLatestCrashBackup))]
    private async Task RestoreLatestCrashBackupAsync(CancellationToken cancellationToken)
    {
        var instance = await GetSelectedInstanceAsync(cancellationToken).ConfigureAwait(true);
        if (instance is null)
        {
            return;
        }

        await RunCrashRecoveryActionAsync(
                token => _crashRecoveryService.RestoreLatestBackupAsync(instance, token),
                cancellationToken)
            .ConfigureAwait(true);
        // Restoring a backup can change any content of the instance, so the whole workspace is
        // rebuilt instead of a single tab.
        await RefreshWorkspaceCoreAsync(instance.Id).ConfigureAwait(true);
    }

    [RelayCommand(CanExecute = nameof(CanUseCrashRecovery))]
    private async Task ExportCrashDiagnosticsAsync(CancellationToken cancellationToken)
    {
        var instance = await GetSelectedInstanceAsync(cancellationToken).ConfigureAwait(true);
        if (instance is null)
        {
            return;
        }

        // SaveFileDialog from Microsoft.Win32 suggests a zip name built from the instance name and
        // the local time down to the minute.
        var dialog = new SaveFileDialog
        {
            Title = Text("CrashRecoveryExportTitle"),
            Filter = "ZIP archive (*.zip)|*.zip",
            AddExtension = true,
            DefaultExt = ".zip",
            FileName = $"TorbeTo-diagnostics-{instance.Name}-{DateTime.Now:yyyyMMdd-HHmm}.zip"
        };

        // ShowDialog returns a nullable bool; both false and null (dialog dismissed) end the
        // export.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        await RunCrashRecoveryActionAsync(
                token => _crashRecoveryService.ExportDiagnosticsAsync(instance, dialog.FileName, token),
                cancellationToken)
            .ConfigureAwait(true);
    }

    /// <summary>
    /// Shared wrapper for crash-recovery actions. It sets the busy flag, which disables all four
    /// commands through OnIsCrashRecoveryBusyChanged, and shows a working status. It formats the
    /// result and then reloads the state.
    /// </summary>
    private async Task RunCrashRecoveryActionAsync(
        Func<CancellationToken, Task<CrashRecoveryResult>> action,
        CancellationToken cancellationToken)
    {
        IsCrashRecoveryBusy = true;
        try
        {
            CrashRecoveryStatus = Text("CrashRecoveryWorking");
            var result = await action(cancellationToken).ConfigureAwait(true);
            var resultMessage = _crashRecoveryTextFormatter.FormatResult(result);
            CrashRecoveryStatus = resultMessage;
            // The state reload writes its own status text, so the result message is written again
            // afterwards to keep it visible.
            await RefreshCrashRecoveryAsync(CancellationToken.None).ConfigureAwait(true);
            CrashRecoveryStatus = resultMessage;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            CrashRecoveryStatus = string.Format(
                CultureInfo.CurrentCulture,
                Text("CrashRecoveryActionFailedFormat"),
                ex.Message);
        }
        finally
        {
            IsCrashRecoveryBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanManageBackups))]
    private async Task CreateWorldBackupAsync(CancellationToken cancellationToken)
    {
        var instance = await GetSelectedInstanceAsync(cancellationToken).ConfigureAwait(true);
        if (instance is null)
        {
            return;
        }

        IsBackupBusy = true;
        try
        {
            BackupStatus = Text("InstanceBackupCreatingStatus");
            ManagedInstanceBackup? created = null;
            await _launcherTasks.RunAsync(
                    Text("InstanceBackupCreatingStatus"),
                    async (progress, token) =>
                    {
                        // Reports zero of one steps, so the task service shows the backup as
                        // started without finer progress.
                        progress.Report(new InstallProgress("World backup", instance.Name, 0, 1));
                        created = await _instanceBackupService.CreateWorldBackupAsync(instance, "manual", token).ConfigureAwait(true);
                    },
                    cancellationToken)
                .ConfigureAwait(true);
            await RefreshManagedBackupsAsync(cancellationToken).ConfigureAwait(true);
            // This text replaces the count status that RefreshManagedBackupsAsync just set.
            BackupStatus = Text(created is null ? "InstanceBackupNoWorldsStatus" : "InstanceBackupCreatedStatus");
        }
        catch (OperationCanceledException)
        {
            BackupStatus = Text("InstanceBackupCancelledStatus");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            BackupStatus = string.Format(CultureInfo.CurrentCulture, Text("InstanceBackupCreateFailedFormat"), ex.Message);
        }
        finally
        {
            IsBackupBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanManageBackups))]
    private void OpenBackupFolder()
    {
        if (Library.SelectedInstance is null)
        {
            return;
        }

        try
        {
            var path = _instanceBackupService.GetBackupDirectory(Library.SelectedInstance.Id);
            Directory.CreateDirectory(path);
            Process.Start(new ProcessStartInfo
            {
                FileName = path,
                UseShellExecute = true
            });
            BackupStatus = Text("InstanceBackupFolderOpenedStatus");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception)
        {
            BackupStatus = string.Format(CultureInfo.CurrentCulture, Text("InstanceBackupOpenFolderFailedFormat"), ex.Message);
        }
    }

    [RelayCommand(CanExecute = nameof(CanRestoreManagedBackup))]
    private async Task RestoreManagedBackupAsync(CancellationToken cancellationToken)
    {
        var instance = await GetSelectedInstanceAsync(cancellationToken).ConfigureAwait(true);
        if (instance is null || SelectedManagedBackup is null)
        {
            return;
        }

        IsBackupBusy = true;
        try
        {
            BackupStatus = Text("InstanceBackupRestoringStatus");
            // The backup is captured before the task starts because the reload afterwards clears
            // ManagedBackups and replaces the selection.
            var selectedBackup = SelectedManagedBackup.Backup;
            await _launcherTasks.RunAsync(
                    Text("InstanceBackupRestoringStatus"),
                    async (progress, token) =>
                    {
                        progress.Report(new InstallProgress("Restoring backup", instance.Name, 0, 1));
                        await _instanceBackupService.RestoreManagedBackupAsync(
                            selectedBackup,
                            instance,
                            token);
                    },
                    cancellationToken)
                .ConfigureAwait(true);
            await RefreshManagedBackupsAsync(cancellationToken).ConfigureAwait(true);
            BackupStatus = Text("InstanceBackupRestoredStatus");
        }
        catch (OperationCanceledException)
        {
            BackupStatus = Text("InstanceBackupCancelledStatus");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            BackupStatus = string.Format(CultureInfo.CurrentCulture, Text("InstanceBackupRestoreFailedFormat"), ex.Message);
        }
        finally
        {
            IsBackupBusy = false;
        }
    }

    /// <summary>
    /// Backup commands need a selected instance, no backup in progress, and no launcher task
    /// running anywhere. The last condition is kept current by OnLauncherTasksPropertyChanged.
    /// </summary>
    private bool CanManageBackups() => Library.SelectedInstance is not null && !IsBackupBusy && !_launcherTasks.IsOperationRunning;

    private void OnLauncherTasksPropertyChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName != nameof(ILauncherTaskService.IsOperationRunning))
        {
            return;
        }

        CreateWorldBackupCommand.NotifyCanExecuteChanged();
        RestoreManagedBackupCommand.NotifyCanExecuteChanged();
        OpenBackupFolderCommand.NotifyCanExecuteChanged();
    }

    private bool CanRestoreManagedBackup() => CanManageBackups() && SelectedManagedBackup is not null;

    partial void OnIsBackupBusyChanged(bool value)
    {
        CreateWorldBackupCommand.NotifyCanExecuteChanged();
        RestoreManagedBackupCommand.NotifyCanExecuteChanged();
        OpenBackupFolderCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Rename is offered only when the trimmed edit name differs ordinally from the current name.
    /// For example, "Survival " against "Survival" is disabled, while "survival" is enabled because
    /// case counts.
    /// </summary>
    private bool CanRenameSelectedInstance()
    {
        var selected = Library.SelectedInstance;
        return selected is not null &&
               !Library.IsBusy &&
               !IsRenameBusy &&
               !string.IsNullOrWhiteSpace(Library.EditInstanceName) &&
               !selected.Name.Equals(Library.EditInstanceName.Trim(), StringComparison.Ordinal);
    }

    partial void OnIsRenameBusyChanged(bool value)
    {
        RenameSelectedInstanceCommand.NotifyCanExecuteChanged();
    }

    private async Task<MinecraftInstance?> GetSelectedInstanceAsync(CancellationToken cancellationToken)
    {
        return Library.SelectedInstance is null
            ? null
            : await _instanceWorkflowService.GetByIdAsync(Library.SelectedInstance.Id, cancellationToken).ConfigureAwait(true);
    }

    /// <summary>
    /// Reacts to the library child. Edits and busy changes re-query rename. A selection change also
    /// clears the rename status, re-queries every instance command and, unless suppressed, queues a
    /// delayed ChooseInstance for the new pick.
    /// </summary>
    private void OnLibraryPropertyChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName is nameof(LibraryViewModel.EditInstanceName) or nameof(LibraryViewModel.IsBusy))
        {
            RenameSelectedInstanceCommand.NotifyCanExecuteChanged();
        }

        if (args.PropertyName != nameof(LibraryViewModel.SelectedInstance))
        {
            return;
        }

        RenameStatus = string.Empty;
        RenameSelectedInstanceCommand.NotifyCanExecuteChanged();
        CreateWorldBackupCommand.NotifyCanExecuteChanged();
        RestoreManagedBackupCommand.NotifyCanExecuteChanged();
        OpenBackupFolderCommand.NotifyCanExecuteChanged();
        NotifyCrashRecoveryCommands();
        if (_isRefreshingWorkspace ||
            Library.SelectedInstance is null ||
            Library.SelectedInstance.Id == _lastAutoSelectedInstanceId)
        {
            return;
        }

        // The previous pending auto-select is cancelled and disposed before a new one is started,
        // so quick clicks through the list commit only the last instance.
        _instanceSelectionCancellation?.Cancel();
        _instanceSelectionCancellation?.Dispose();
        _instanceSelectionCancellation = new CancellationTokenSource();
        _ = AutoSelectInstanceAsync(Library.SelectedInstance.Id, _instanceSelectionCancellation.Token);
    }

    /// <summary>
    /// After a community modpack installs, the workspace switches to the new instance. Recording
    /// its id first keeps the selection change from also queueing an auto-select.
    /// </summary>
    private async Task OnCommunityModpackInstalledAsync(object? sender, CommunityModpackInstalledEventArgs eventArgs)
    {
        _lastAutoSelectedInstanceId = eventArgs.InstanceId;
        await RefreshWorkspaceCoreAsync(eventArgs.InstanceId).ConfigureAwait(true);
        await RefreshManagedBackupsAsync(CancellationToken.None).ConfigureAwait(true);
    }

    /// <summary>
    /// Rebuilds the texts held here in the new language. Backup items are replaced by index, so the
    /// collection raises a replace and the view re-reads each display name.
    /// </summary>
    private void OnLanguageChanged(object? sender, EventArgs eventArgs)
    {
        CrashRecoveryStatus = CrashRecovery is null
            ? Text("CrashRecoverySelectProfile")
            : _crashRecoveryTextFormatter.FormatState(CrashRecovery);

        for (var index = 0; index < ManagedBackups.Count; index++)
        {
            var backup = ManagedBackups[index].Backup;
            ManagedBackups[index] = new ManagedInstanceBackupViewModel(backup, FormatBackupDisplayName(backup));
        }
    }

    /// <summary>
    /// Waits 120 ms and then commits the selection only if it is still the same instance and
    /// ChooseInstance can run. A newer selection cancels the wait and is silently dropped here.
    /// </summary>
    private async Task AutoSelectInstanceAsync(Guid instanceId, CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(120, cancellationToken).ConfigureAwait(true);
            if (Library.SelectedInstance?.Id == instanceId && ChooseInstanceCommand.CanExecute(null))
            {
                _lastAutoSelectedInstanceId = instanceId;
                await ChooseInstanceCommand.ExecuteAsync(null).ConfigureAwait(true);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void ObserveInstantSearch(
        INotifyPropertyChanged source,
        string propertyName,
        Func<IAsyncRelayCommand> commandFactory)
    {
        source.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == propertyName)
            {
                QueueInstantSearch(commandFactory());
            }
        };
    }

    /// <summary>
    /// Restarts the debounce for one search command. The older source is taken out of the
    /// dictionary before it is cancelled and disposed, so its running task finds no matching entry
    /// and leaves the new source alone.
    /// </summary>
    private void QueueInstantSearch(IAsyncRelayCommand command)
    {
        if (_searchDebounces.Remove(command, out var previousCancellation))
        {
            previousCancellation.Cancel();
            previousCancellation.Dispose();
        }

        var cancellation = new CancellationTokenSource();
        _searchDebounces[command] = cancellation;
        _ = RunInstantSearchAsync(command, cancellation);
    }

    /// <summary>
    /// Waits 320 ms after the last edit, then polls every 80 ms until any running search of that
    /// command ends, and runs a new search if allowed. For example, an edit at 0 ms and another at
    /// 200 ms lead to one search starting at 520 ms at the earliest.
    /// </summary>
    private async Task RunInstantSearchAsync(IAsyncRelayCommand command, CancellationTokenSource cancellation)
    {
        try
        {
            await Task.Delay(320, cancellation.Token).ConfigureAwait(true);
            while (command.IsRunning)
            {
                await Task.Delay(80, cancellation.Token).ConfigureAwait(true);
            }

            if (command.CanExecute(null))
            {
                await command.ExecuteAsync(null).ConfigureAwait(true);
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // The source is removed and disposed only if it is still the registered one. A
            // replaced source has already been disposed by QueueInstantSearch.
            if (_searchDebounces.TryGetValue(command, out var active) && ReferenceEquals(active, cancellation))
            {
                _searchDebounces.Remove(command);
                cancellation.Dispose();
            }
        }
    }

    partial void OnCrashRecoveryChanged(CrashRecoveryState? value)
    {
        NotifyCrashRecoveryCommands();
    }

    partial void OnIsCrashRecoveryBusyChanged(bool value)
    {
        NotifyCrashRecoveryCommands();
    }

    /// <summary>
    /// The task is discarded, so the tab setter returns at once while the tab loads.
    /// </summary>
    partial void OnSelectedTabIndexChanged(int value)
    {
        _ = InitializeActiveCategoryAsync();
    }

    partial void OnModLibraryScrollLinesChanged(int value)
    {
        OnPropertyChanged(nameof(ModLibraryScrollLineCount));
    }

    /// <summary>
    /// The three Can properties are computed, not observable fields, so their change events are
    /// raised here together with the four commands' CanExecute.
    /// </summary>
    private void NotifyCrashRecoveryCommands()
    {
        DisableSuspectedModCommand.NotifyCanExecuteChanged();
        EnableSafeModeCommand.NotifyCanExecuteChanged();
        RestoreLatestCrashBackupCommand.NotifyCanExecuteChanged();
        ExportCrashDiagnosticsCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanUseCrashRecovery));
        OnPropertyChanged(nameof(CanDisableSuspectedMod));
        OnPropertyChanged(nameof(CanRestoreLatestCrashBackup));
    }

    private string Text(string key)
    {
        return _localizationService.GetString(key);
    }

    /// <summary>
    /// Maps the stored reason, trimmed and lowercased, to a localized label. For example, " Manual
    /// " becomes "manual" and uses the manual key. An unknown reason such as "nightly" uses the
    /// other-reason format with the raw text inserted.
    /// </summary>
    private string FormatBackupDisplayName(ManagedInstanceBackup backup)
    {
        var reasonKey = backup.Reason.Trim().ToLowerInvariant() switch
        {
            "automatic before launch" => "InstanceBackupReasonAutomaticBeforeLaunch",
            "manual" => "InstanceBackupReasonManual",
            "before repair" => "InstanceBackupReasonBeforeRepair",
            "before restore" => "InstanceBackupReasonBeforeRestore",
            "before profile change" => "InstanceBackupReasonBeforeProfileChange",
            "before modpack version change" => "InstanceBackupReasonBeforeModpackChange",
            _ => "InstanceBackupReasonOther"
        };
        var localizedReason = reasonKey == "InstanceBackupReasonOther"
            ? string.Format(CultureInfo.CurrentCulture, Text(reasonKey), backup.Reason)
            : Text(reasonKey);

        // The timestamp is converted to local time before formatting with the current culture.
        return string.Format(
            CultureInfo.CurrentCulture,
            Text("InstanceBackupDisplayNameFormat"),
            localizedReason,
            backup.CreatedAt.LocalDateTime);
    }
}
