/*
 * A view model for the mods page of one selected instance. It loads that instance and its
 * installed mods, searches community projects one page at a time, and runs installs, imports,
 * updates, enable toggles and removals, keeping command availability in step with the busy state.
 * The actions share the selected instance, two lookup sets that mark search results as installed,
 * a cache of available updates and a single active cancellation source. Most actions follow the
 * same path: BeginOperation, IsBusy set, the service call, RefreshInstalledModsAsync to rebuild
 * the installed list and lookup sets, then EndOperation and NotifyCommandStateChanged in a finally
 * block. EnsureInitializedAsync runs the first RefreshAsync and keeps its task, so later calls
 * reuse that load.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NovaLauncher.Application.Interfaces;
using NovaLauncher.Application.Models;
using NovaLauncher.Domain.Entities;
using NovaLauncher.Domain.Enums;

namespace NovaLauncher.App.ViewModels;

public sealed partial class ModsViewModel : PageViewModelBase
{
    /// <summary>
    /// The number of hits asked for per search request. Load More passes the current Results.Count
    /// as the offset, so after one full page the next request starts at 20.
    /// </summary>
    private const int ResultsPageSize = 20;
    private readonly IInstanceWorkflowService _instanceWorkflowService;
    private readonly IModInstallationService _modInstallationService;
    private readonly ICommunityProjectSearchService _communitySearchService;
    private readonly INavigationService _navigationService;
    /// <summary>
    /// Project ids of installed mods, from Modrinth and CurseForge alike, compared without regard
    /// to case. MarkInstalledResults treats a search result as installed when its ProjectId is in
    /// this set.
    /// </summary>
    private readonly HashSet<string> _installedProjectIds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Normalized names and file names of installed mods, used as a second way to mark a result
    /// installed when its normalized title matches, for example a title "Sodium" against a file
    /// "Sodium.jar".
    /// </summary>
    private readonly HashSet<string> _installedNames = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Updates found by the last update check, keyed by installed mod id. RefreshInstalledModsAsync
    /// drops entries whose mod is gone or whose installed version id no longer matches.
    /// </summary>
    private readonly Dictionary<Guid, InstalledModUpdateSummary> _availableModUpdates = new();
    /// <summary>
    /// The full, unfiltered installed list; InstalledMods holds only the entries that match
    /// InstalledModSearchQuery.
    /// </summary>
    private readonly List<InstalledModViewModel> _allInstalledMods = [];
    private MinecraftInstance? _selectedInstance;
    /// <summary>
    /// The source that CancelOperation cancels. BeginOperation replaces it, and EndOperation clears
    /// it only while it is still the current one.
    /// </summary>
    private CancellationTokenSource? _activeOperationCancellation;
    /// <summary>
    /// The total hit count from the last search, compared with Results.Count to decide whether Load
    /// More is available.
    /// </summary>
    private int _resultTotalHits;
    /// <summary>
    /// While true, changing the sort or category does not start a search. The constructor sets it
    /// while assigning the default filters.
    /// </summary>
    private bool _suppressFilterSearch;
    /// <summary>
    /// The task of the first load. EnsureInitializedAsync keeps it so that repeated calls share one
    /// load and do not start another.
    /// </summary>
    private Task? _initializationTask;
    /// <summary>
    /// Set just before EnsureInitializedAsync starts a new load, so RefreshAsync can tell the first
    /// load apart from a user refresh.
    /// </summary>
    private bool _isInitializing;

    public ModsViewModel(
        IInstanceWorkflowService instanceWorkflowService,
        IModInstallationService modInstallationService,
        ICommunityProjectSearchService communitySearchService,
        INavigationService navigationService)
        : base("Mods", "Search Modrinth and CurseForge, install compatible community mods, and manage files for the selected instance.")
    {
        _instanceWorkflowService = instanceWorkflowService;
        _modInstallationService = modInstallationService;
        _communitySearchService = communitySearchService;
        _navigationService = navigationService;
        // Suppression is turned on so that assigning the default sort and category below does not
        // fire a search before any instance is loaded.
        _suppressFilterSearch = true;
        SelectedSortOption = SortOptions[0];
        SelectedCategoryOption = CategoryOptions[0];
        _suppressFilterSearch = false;
        // This command takes the mod item as its parameter, so a row can toggle its own mod
        // without selecting it first. Its can-execute check depends only on the busy state and a
        // non-null item.
        ToggleInstalledItemCommand = new AsyncRelayCommand<InstalledModViewModel>(
            ToggleInstalledItemAsync,
            CanToggleInstalledItem);
    }

    /// <summary>
    /// A canceled or faulted load is dropped so the next call starts over, while a completed one is
    /// returned again. RefreshAsync reads and clears _isInitializing before its first await, so the
    /// flag set here applies only to the load started by this call.
    /// </summary>
    public Task EnsureInitializedAsync(CancellationToken cancellationToken = default)
    {
        if (_initializationTask is { IsCanceled: true } or { IsFaulted: true })
        {
            _initializationTask = null;
        }

        _isInitializing = _initializationTask is null;
        return _initializationTask ??= RefreshAsync(cancellationToken);
    }

    public ObservableCollection<ModSearchResultViewModel> Results { get; } = [];
    public ObservableCollection<InstalledModViewModel> InstalledMods { get; } = [];

    /// <summary>
    /// The first entry is the default. Each Value is passed as the sort key of the search request.
    /// </summary>
    public IReadOnlyList<ModFilterOption> SortOptions { get; } =
    [
        new("Top", "downloads"),
        new("Updated", "updated"),
        new("Newest", "newest"),
        new("Relevance", "relevance")
    ];

    /// <summary>
    /// The "All" entry has a null value, so no category filter goes into the search request.
    /// </summary>
    public IReadOnlyList<ModFilterOption> CategoryOptions { get; } =
    [
        new("All", null),
        new("Optimization", "optimization"),
        new("Utility", "utility"),
        new("Adventure", "adventure"),
        new("Technology", "technology"),
        new("Magic", "magic"),
        new("Worldgen", "worldgen"),
        new("Storage", "storage"),
        new("Library", "library")
    ];

    public IAsyncRelayCommand<InstalledModViewModel> ToggleInstalledItemCommand { get; }

    [ObservableProperty]
    private ModSearchResultViewModel? selectedResult;

    [ObservableProperty]
    private InstalledModViewModel? selectedInstalledMod;

    [ObservableProperty]
    private ModFilterOption? selectedSortOption;

    [ObservableProperty]
    private ModFilterOption? selectedCategoryOption;

    [ObservableProperty]
    private string selectedInstanceName = "No instance selected";

    [ObservableProperty]
    private string selectedInstanceDetails = "Select or create a mod loader instance in Library.";

    [ObservableProperty]
    private string searchQuery = string.Empty;

    [ObservableProperty]
    private string installedModSearchQuery = string.Empty;

    [ObservableProperty]
    private string localJarPath = string.Empty;

    [ObservableProperty]
    private string statusMessage = "Select a loader instance in Library before installing community mods.";

    [ObservableProperty]
    private string progressMessage = "Idle";

    [ObservableProperty]
    private double progressPercent;

    /// <summary>
    /// True only while RunInstallActionAsync is running, which is how install and update progress
    /// is shown apart from searches.
    /// </summary>
    [ObservableProperty]
    private bool isInstallProgressVisible;

    [ObservableProperty]
    private bool isBusy;

    /// <summary>
    /// Set by the first Remove click and cleared by the second, by a selection change, or by a
    /// finished toggle, install or update.
    /// </summary>
    [ObservableProperty]
    private bool isRemoveConfirmationPending;

    /// <summary>
    /// Three cases: no instance, a Vanilla instance that cannot take mods, or a loader instance
    /// whose Minecraft version and loader the search filters by.
    /// </summary>
    public string SearchHint => _selectedInstance is null
        ? "Select an instance in Library before browsing community mods."
        : _selectedInstance.LoaderType == LoaderType.Vanilla
            ? "Mods require a loader instance. Create Fabric, Forge, NeoForge, or Quilt in Library first."
            : $"Browsing filters Modrinth and CurseForge for Minecraft {_selectedInstance.MinecraftVersion} and {_selectedInstance.LoaderType}.";

    public string CompatibilityStatus => _selectedInstance is null
        ? "No selected instance."
        : _selectedInstance.LoaderType == LoaderType.Vanilla
            ? "Vanilla instances cannot load mod jars. Choose a loader instance before installing mods."
            : $"{_selectedInstance.LoaderType} mods are installed into this instance's minecraft/mods folder.";

    /// <summary>
    /// With nothing installed this reports an empty instance. With mods installed but a query that
    /// hides them all it reports no match, and otherwise it shows the ordinary heading.
    /// </summary>
    public string EmptyInstalledTitle => _allInstalledMods.Count == 0
        ? Localize("No mods installed", "Chưa có mod đã cài")
        : HasInstalledModSearchQuery && InstalledMods.Count == 0
            ? Localize("No matching mods", "Không có mod phù hợp")
            : Localize("Installed mods", "Mod đã cài");

    public string EmptyInstalledMessage => _allInstalledMods.Count == 0
        ? Localize("Install from Modrinth or import a local .jar file.", "Cài từ Modrinth hoặc nhập tệp .jar trên máy.")
        : HasInstalledModSearchQuery && InstalledMods.Count == 0
            ? string.Format(System.Globalization.CultureInfo.CurrentCulture,
                Localize("No installed mod matches \"{0}\".", "Không có mod đã cài nào khớp với \"{0}\"."),
                InstalledModSearchQuery.Trim())
            : InstalledModSearchSummary;

    /// <summary>
    /// With a query, both counts are shown, for example "Showing 3 of 12 installed mod(s)". Without
    /// a query, only the total is shown.
    /// </summary>
    public string InstalledModSearchSummary => _allInstalledMods.Count == 0
        ? Localize("No installed mods in the selected instance.", "Hồ sơ đang chọn chưa có mod đã cài.")
        : HasInstalledModSearchQuery
            ? string.Format(System.Globalization.CultureInfo.CurrentCulture,
                Localize("Showing {0:N0} of {1:N0} installed mod(s).", "Đang hiển thị {0:N0}/{1:N0} mod đã cài."),
                InstalledMods.Count,
                _allInstalledMods.Count)
            : string.Format(System.Globalization.CultureInfo.CurrentCulture,
                Localize("{0:N0} installed mod(s).", "{0:N0} mod đã cài."),
                _allInstalledMods.Count);

    /// <summary>
    /// With no selected mod the comparison with false does not hold, so the text reads "Disable".
    /// </summary>
    public string ToggleEnabledText => SelectedInstalledMod?.IsEnabled == false
        ? Localize("Enable", "Bật")
        : Localize("Disable", "Tắt");

    public string RemoveButtonText => IsRemoveConfirmationPending
        ? Localize("Confirm Remove", "Xác nhận xóa")
        : Localize("Remove", "Xóa");

    public bool CanSearch => CanUseModActions;
    /// <summary>
    /// For example, 20 loaded results out of 57 hits allow Load More. OnSearchQueryChanged sets the
    /// total to the loaded count, which turns this off until the next Search.
    /// </summary>
    public bool CanLoadMoreResults => CanSearch && Results.Count < _resultTotalHits;
    public bool CanInstallSelected => CanUseModActions && SelectedResult is not null && SelectedResult.CanInstall;
    public bool CanImportLocal => CanUseModActions && !string.IsNullOrWhiteSpace(LocalJarPath);
    public bool CanBrowseLocal => !IsBusy;
    /// <summary>
    /// Toggle and remove need only a selected mod and an idle page, not a loader instance.
    /// </summary>
    public bool CanToggleInstalled => !IsBusy && SelectedInstalledMod is not null;
    public bool CanRemoveInstalled => !IsBusy && SelectedInstalledMod is not null;
    /// <summary>
    /// Local imports have no remote source to check, so only a non-local installed mod makes an
    /// update check possible.
    /// </summary>
    public bool CanCheckUpdates => CanUseModActions && _allInstalledMods.Any(mod => !mod.IsLocal);
    public bool CanUpdateSelected => CanUseModActions && SelectedInstalledMod?.HasUpdate == true;
    public bool CanUpdateAll => CanUseModActions && _availableModUpdates.Count > 0;
    public bool CanCancelOperation => IsBusy;

    /// <summary>
    /// Vanilla counts as no loader, so every mod action that goes through CanUseModActions stays
    /// off for a Vanilla instance.
    /// </summary>
    private bool HasModLoaderInstance => _selectedInstance is not null && _selectedInstance.LoaderType != LoaderType.Vanilla;
    private bool CanUseModActions => !IsBusy && HasModLoaderInstance;
    private bool HasInstalledModSearchQuery => !string.IsNullOrWhiteSpace(InstalledModSearchQuery);

    [RelayCommand]
    private async Task RefreshAsync(CancellationToken cancellationToken)
    {
        // Only the first load passes its failure on, so that EnsureInitializedAsync retries it.
        var isInitialization = _isInitializing;
        _isInitializing = false;
        // The refresh has its own operation source, so Cancel stops it as it stops the others.
        var operation = BeginOperation(cancellationToken);
        IsBusy = true;
        try
        {
            // Cached update results and lookup sets belong to one instance. They are cleared only
            // when the selected instance id actually changes, so refreshing the same instance keeps
            // them.
            var previousInstanceId = _selectedInstance?.Id;
            _selectedInstance = await _instanceWorkflowService.GetSelectedAsync(operation.Token);
            if (_selectedInstance?.Id != previousInstanceId)
            {
                _availableModUpdates.Clear();
                _installedProjectIds.Clear();
                _installedNames.Clear();
            }
            // Results belonged to the previous instance's version and loader, so they are dropped.
            // A zero total also turns Load More off.
            Results.Clear();
            _resultTotalHits = 0;
            await RefreshInstalledModsAsync(operation.Token);
            // This runs after the installed refresh because its status message counts
            // _allInstalledMods.
            ApplySelectedInstanceState();
        }
        catch (Exception ex)
        {
            // Cancellation also lands here, because this catch does not single out
            // OperationCanceledException.
            StatusMessage = "Could not refresh mods: " + ex.Message;
            if (isInitialization)
            {
                throw;
            }
        }
        finally
        {
            EndOperation(operation);
            IsBusy = false;
            NotifyCommandStateChanged();
        }
    }

    [RelayCommand(CanExecute = nameof(CanSearch))]
    private async Task SearchAsync(CancellationToken cancellationToken)
    {
        // reset: true starts at offset 0 and replaces the results and the selection.
        await SearchPageAsync(reset: true, cancellationToken);
    }

    [RelayCommand(CanExecute = nameof(CanLoadMoreResults))]
    private async Task LoadMoreResultsAsync(CancellationToken cancellationToken)
    {
        await SearchPageAsync(reset: false, cancellationToken);
    }

    private async Task SearchPageAsync(bool reset, CancellationToken cancellationToken)
    {
        // Without an instance the method returns before BeginOperation, so the busy state and
        // progress stay as they were. A Vanilla instance is kept out only by CanSearch.
        if (_selectedInstance is null)
        {
            StatusMessage = "Select an instance in Library first.";
            return;
        }

        var operation = BeginOperation(cancellationToken);
        IsBusy = true;
        if (reset)
        {
            Results.Clear();
            _resultTotalHits = 0;
            SelectedResult = null;
        }

        // On Load More the offset is the count already shown. With 40 results loaded, the next
        // request asks for hits 40 to 59.
        var offset = reset ? 0 : Results.Count;
        ProgressPercent = 0;
        ProgressMessage = reset ? "Searching Modrinth and CurseForge..." : "Loading more community mods...";

        try
        {
            // The trimmed query, the instance's version and loader, the sort key (defaulting to
            // "downloads"), the possibly null category, the offset and the page size make up the
            // request.
            var search = await _communitySearchService.SearchAsync(
                new CommunityProjectSearchRequest(
                    SearchQuery.Trim(),
                    ModProjectType.Mod,
                    _selectedInstance.MinecraftVersion,
                    _selectedInstance.LoaderType,
                    SelectedSortOption?.Value ?? "downloads",
                    SelectedCategoryOption?.Value,
                    offset,
                    ResultsPageSize),
                operation.Token);
            // The total is taken from each response, so a Load More also updates it if the count
            // has changed.
            _resultTotalHits = search.TotalHits;

            foreach (var result in search.Hits)
            {
                Results.Add(ModSearchResultViewModel.From(result));
            }

            // The whole list is marked again, including the page just added, against the current
            // lookup sets.
            MarkInstalledResults();
            // On Load More the current selection stays; only an empty selection moves to the first
            // result.
            if (reset || SelectedResult is null)
            {
                SelectedResult = Results.FirstOrDefault();
            }

            ProgressPercent = 100;
            var loadedCount = Results.Count;
            // A non-blank warning from the search service is added after a leading space, so it
            // reads as a second sentence.
            var warning = string.IsNullOrWhiteSpace(search.WarningMessage) ? string.Empty : " " + search.WarningMessage;
            // With no hits, the message says so. Otherwise it reads, for example, "Showing 40 of
            // 57 matching community mod(s)", or "top" instead of "matching" when the query is
            // blank.
            StatusMessage = _resultTotalHits == 0
                ? "No matching community mods found for this instance." + warning
                : string.IsNullOrWhiteSpace(SearchQuery)
                    ? $"Showing {loadedCount:N0} of {_resultTotalHits:N0} top community mod(s).{warning}"
                    : $"Showing {loadedCount:N0} of {_resultTotalHits:N0} matching community mod(s).{warning}";
            ProgressMessage = StatusMessage;
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "Community mod search canceled.";
            ProgressMessage = StatusMessage;
        }
        catch (Exception ex)
        {
            StatusMessage = "Community mod search failed: " + ex.Message;
            ProgressMessage = StatusMessage;
        }
        finally
        {
            EndOperation(operation);
            IsBusy = false;
            NotifyCommandStateChanged();
        }
    }

    [RelayCommand(CanExecute = nameof(CanInstallSelected))]
    private async Task InstallSelectedAsync(CancellationToken cancellationToken)
    {
        // The guard repeats CanInstallSelected's checks, because a command can still be run when
        // its can-execute state is stale.
        if (_selectedInstance is null || SelectedResult is null)
        {
            return;
        }

        await InstallProjectAsync(SelectedResult, cancellationToken);
    }

    [RelayCommand(CanExecute = nameof(CanInstallResult))]
    private async Task InstallResultAsync(ModSearchResultViewModel? result, CancellationToken cancellationToken)
    {
        if (result is null)
        {
            return;
        }

        // The clicked row becomes the selection, so the details and the Install Selected state
        // follow the result being installed.
        SelectedResult = result;
        await InstallProjectAsync(result, cancellationToken);
    }

    [RelayCommand(CanExecute = nameof(CanImportLocal))]
    private async Task ImportLocalAsync(CancellationToken cancellationToken)
    {
        if (_selectedInstance is null)
        {
            return;
        }

        // The lambda sets StatusMessage itself; RunInstallActionAsync then copies it into
        // ProgressMessage and refreshes the installed list.
        await RunInstallActionAsync(
            async (progress, operationToken) =>
            {
                var info = await _modInstallationService.InstallLocalFileAsync(_selectedInstance, LocalJarPath, progress, operationToken);
                StatusMessage = "Imported local mod " + info.FileName + ".";
            },
            cancellationToken,
            "Preparing mod install...",
            "Mod install canceled.",
            "Mod install failed");
    }

    [RelayCommand(CanExecute = nameof(CanBrowseLocal))]
    private void BrowseLocal()
    {
        // A WPF file dialog that lets the user pick one existing file, with .jar files listed by
        // default.
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Select local mod jar",
            Filter = "Minecraft mod jar (*.jar)|*.jar|All files (*.*)|*.*",
            CheckFileExists = true,
            Multiselect = false
        };

        // ShowDialog returns a nullable bool, and only true means a file was chosen. Setting
        // LocalJarPath re-evaluates the import command through OnLocalJarPathChanged.
        if (dialog.ShowDialog() == true)
        {
            LocalJarPath = dialog.FileName;
        }
    }

    [RelayCommand(CanExecute = nameof(CanCheckUpdates))]
    private async Task CheckUpdatesAsync(CancellationToken cancellationToken)
    {
        if (_selectedInstance is null)
        {
            return;
        }

        var operation = BeginOperation(cancellationToken);
        IsBusy = true;
        ProgressPercent = 0;
        ProgressMessage = "Checking Modrinth updates...";

        try
        {
            var updates = await _modInstallationService.CheckForUpdatesAsync(_selectedInstance, operation.Token);
            // The cache is cleared only after the service returns, so a failed or canceled check
            // keeps the earlier results.
            _availableModUpdates.Clear();
            foreach (var update in updates)
            {
                _availableModUpdates[update.InstalledModId] = update;
            }

            // The refresh hands each installed mod its cached update. It uses the operation token,
            // so Cancel during this step also ends in the canceled message.
            await RefreshInstalledModsAsync(operation.Token);
            StatusMessage = updates.Count == 0
                ? "All installed Modrinth mods are up to date."
                : $"{updates.Count:N0} Modrinth mod update(s) available.";
            ProgressPercent = 100;
            ProgressMessage = StatusMessage;
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "Mod update check canceled.";
            ProgressMessage = StatusMessage;
        }
        catch (Exception ex)
        {
            StatusMessage = "Mod update check failed: " + ex.Message;
            ProgressMessage = StatusMessage;
        }
        finally
        {
            EndOperation(operation);
            IsBusy = false;
            NotifyCommandStateChanged();
        }
    }

    [RelayCommand(CanExecute = nameof(CanUpdateSelected))]
    private async Task UpdateSelectedAsync(CancellationToken cancellationToken)
    {
        if (_selectedInstance is null || SelectedInstalledMod is null)
        {
            return;
        }

        // The id is captured before the await, so a selection change during the update cannot
        // redirect it to another mod.
        var selectedId = SelectedInstalledMod.Id;
        await RunInstallActionAsync(
            async (progress, operationToken) =>
            {
                var updated = await _modInstallationService.UpdateAsync(_selectedInstance, selectedId, progress, operationToken);
                // The update is removed from the cache, so the refreshed list no longer shows it
                // as pending.
                _availableModUpdates.Remove(selectedId);
                StatusMessage = $"Updated {updated.Name} to {updated.VersionNumber}.";
            },
            cancellationToken,
            "Preparing mod update...",
            "Mod update canceled.",
            "Mod update failed");
    }

    [RelayCommand(CanExecute = nameof(CanUpdateAll))]
    private async Task UpdateAllAsync(CancellationToken cancellationToken)
    {
        if (_selectedInstance is null)
        {
            return;
        }

        // The count is taken before the cache is cleared, so the status can read, for example,
        // "Updated 3 of 4 available Modrinth mod(s)".
        var expectedCount = _availableModUpdates.Count;
        await RunInstallActionAsync(
            async (progress, operationToken) =>
            {
                var result = await _modInstallationService.UpdateAllAsync(_selectedInstance, progress, operationToken);
                _availableModUpdates.Clear();
                StatusMessage = result.InstalledMods.Count == 0
                    ? "No Modrinth mod updates are available."
                    : $"Updated {result.InstalledMods.Count:N0} of {expectedCount:N0} available Modrinth mod(s).";
            },
            cancellationToken,
            "Preparing all mod updates...",
            "Mod updates canceled.",
            "Mod updates failed");
    }

    [RelayCommand(CanExecute = nameof(CanToggleInstalled))]
    private async Task ToggleInstalledAsync(CancellationToken cancellationToken)
    {
        if (SelectedInstalledMod is null)
        {
            return;
        }

        await ToggleInstalledItemAsync(SelectedInstalledMod, cancellationToken);
    }

    /// <summary>
    /// This path does not call BeginOperation; it passes the command's own token straight to the
    /// service and refresh.
    /// </summary>
    private async Task ToggleInstalledItemAsync(InstalledModViewModel? mod, CancellationToken cancellationToken)
    {
        if (mod is null)
        {
            return;
        }

        IsBusy = true;
        try
        {
            // Selecting the mod first means the refresh below captures its id as the previous
            // selection and selects it again after the rebuild.
            SelectedInstalledMod = mod;
            // The new state is the opposite of the current one, so a disabled mod is enabled and
            // an enabled one is disabled.
            var enabled = !mod.IsEnabled;
            await _modInstallationService.SetEnabledAsync(mod.Id, enabled, cancellationToken);
            StatusMessage = mod.DisplayName + " " + (enabled ? "enabled" : "disabled") + ".";
            IsRemoveConfirmationPending = false;
            await RefreshInstalledModsAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not toggle mod: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
            NotifyCommandStateChanged();
        }
    }

    private bool CanToggleInstalledItem(InstalledModViewModel? mod)
    {
        return !IsBusy && mod is not null;
    }

    [RelayCommand(CanExecute = nameof(CanRemoveInstalled))]
    private async Task RemoveInstalledAsync(CancellationToken cancellationToken)
    {
        if (SelectedInstalledMod is null)
        {
            return;
        }

        // The first click only arms the confirmation and names the file. A second click, with the
        // selection unchanged, does the removal.
        if (!IsRemoveConfirmationPending)
        {
            IsRemoveConfirmationPending = true;
            StatusMessage = "Click Confirm Remove to delete " + SelectedInstalledMod.FileName + ".";
            return;
        }

        IsBusy = true;
        try
        {
            // The file name is read before the removal, because the refresh rebuilds the list and
            // the selection afterwards.
            var fileName = SelectedInstalledMod.FileName;
            await _modInstallationService.RemoveAsync(SelectedInstalledMod.Id, cancellationToken);
            StatusMessage = fileName + " removed.";
            IsRemoveConfirmationPending = false;
            await RefreshInstalledModsAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not remove mod: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
            NotifyCommandStateChanged();
        }
    }

    [RelayCommand(CanExecute = nameof(CanCancelOperation))]
    private void CancelOperation()
    {
        // The running operation sees the canceled token, and its own catch then replaces the
        // "Cancel requested..." text with its canceled message.
        _activeOperationCancellation?.Cancel();
        StatusMessage = "Cancel requested...";
        ProgressMessage = StatusMessage;
    }

    [RelayCommand]
    private void OpenResultDetails(ModSearchResultViewModel? result)
    {
        if (result is null)
        {
            return;
        }

        // The details page gets a callback that installs this same result through
        // InstallProjectAsync, so an install started there follows the same path as one started
        // here.
        _navigationService.NavigateTo<ModLibraryItemDetailsViewModel>(ModLibraryDetailsRequest.FromSearch(
            result,
            "Community mod",
            cancellationToken => InstallProjectAsync(result, cancellationToken),
            true));
    }

    [RelayCommand]
    private void OpenInstalledModDetails(InstalledModViewModel? mod)
    {
        if (mod is null)
        {
            return;
        }

        // The current instance, possibly null, goes with the mod so the details page can show it
        // in context.
        _navigationService.NavigateTo<ModLibraryItemDetailsViewModel>(ModLibraryDetailsRequest.FromInstalledMod(mod, _selectedInstance));
    }

    private bool CanInstallResult(ModSearchResultViewModel? result)
    {
        return CanUseModActions && result is not null && result.CanInstall;
    }

    private async Task InstallProjectAsync(ModSearchResultViewModel result, CancellationToken cancellationToken)
    {
        if (_selectedInstance is null)
        {
            return;
        }

        // An installed result is not blocked. The install runs again, and this message only
        // announces it.
        if (result.IsInstalled)
        {
            StatusMessage = "Refreshing compatible files for " + result.Title + ".";
        }

        await RunInstallActionAsync(
            async (progress, operationToken) =>
            {
                // CurseForge projects are installed by project id and title; every other source
                // goes to Modrinth by slug.
                var installResult = result.Source == CommunityProjectSource.CurseForge
                    ? await _modInstallationService.InstallFromCurseForgeAsync(
                        _selectedInstance,
                        result.ProjectId,
                        result.Title,
                        progress,
                        operationToken)
                    : await _modInstallationService.InstallFromModrinthAsync(_selectedInstance, result.Slug, progress, operationToken);
                // The lookup sets and the row's flag are updated at once, so the result shows as
                // installed even if the following refresh fails or is skipped.
                _installedProjectIds.Add(result.ProjectId);
                _installedNames.Add(NormalizeContentName(result.Title));
                result.SetInstalled(true);
                StatusMessage = $"Installed {result.Title} from {result.SourceLabel}: {installResult.InstalledMods.Count} file(s), including required dependencies.";
            },
            cancellationToken,
            "Preparing mod install...",
            "Mod install canceled.",
            "Mod install failed",
            result);
    }

    /// <summary>
    /// A shared wrapper for actions that report install progress: it sets up the operation and
    /// progress UI, runs the action, refreshes the installed list on success, turns cancellation
    /// and errors into status text, and always restores the idle state. When activeResult is given,
    /// its row shows its own install state and error.
    /// </summary>
    private async Task RunInstallActionAsync(
        Func<IProgress<InstallProgress>, CancellationToken, Task> action,
        CancellationToken cancellationToken,
        string preparingMessage = "Preparing mod install...",
        string canceledMessage = "Mod install canceled.",
        string failurePrefix = "Mod install failed",
        ModSearchResultViewModel? activeResult = null)
    {
        var operation = BeginOperation(cancellationToken);
        activeResult?.BeginInstall();
        IsBusy = true;
        IsInstallProgressVisible = true;
        ProgressPercent = 0;
        ProgressMessage = preparingMessage;

        try
        {
            // Progress<T> posts each report to the synchronization context it was created on, so
            // when built on the UI thread, ReportProgress updates bound properties there.
            var reporter = new Progress<InstallProgress>(ReportProgress);
            await action(reporter, operation.Token);
            ProgressPercent = 100;
            // The action is expected to have set StatusMessage, which becomes the final progress
            // text.
            ProgressMessage = StatusMessage;
            IsRemoveConfirmationPending = false;
            // The refresh is not canceled with the action, which is done by now.
            await RefreshInstalledModsAsync(CancellationToken.None);
        }
        catch (OperationCanceledException)
        {
            StatusMessage = canceledMessage;
            ProgressMessage = StatusMessage;
            // The row keeps the cancel or failure message, so the error stays on that result after
            // the status line moves on.
            activeResult?.SetInstallError(canceledMessage);
        }
        catch (Exception ex)
        {
            StatusMessage = failurePrefix + ": " + ex.Message;
            ProgressMessage = StatusMessage;
            activeResult?.SetInstallError(StatusMessage);
        }
        finally
        {
            EndOperation(operation);
            activeResult?.EndInstall();
            IsInstallProgressVisible = false;
            IsBusy = false;
            NotifyCommandStateChanged();
        }
    }

    private async Task RefreshInstalledModsAsync(CancellationToken cancellationToken)
    {
        // The selected id is saved before the lists are cleared, so ApplyInstalledModFilter can
        // select the same mod again after the rebuild.
        var previousSelectedId = SelectedInstalledMod?.Id;
        _allInstalledMods.Clear();
        // Both lists are emptied before the service call, so the page shows no installed mods
        // while it runs.
        InstalledMods.Clear();

        // With no instance, every cache is cleared and every result is marked not installed. The
        // three summary properties are raised here, because ApplyInstalledModFilter is not reached
        // on this path.
        if (_selectedInstance is null)
        {
            SelectedInstalledMod = null;
            _installedProjectIds.Clear();
            _installedNames.Clear();
            _availableModUpdates.Clear();
            MarkInstalledResults();
            OnPropertyChanged(nameof(EmptyInstalledTitle));
            OnPropertyChanged(nameof(EmptyInstalledMessage));
            OnPropertyChanged(nameof(InstalledModSearchSummary));
            return;
        }

        var mods = await _modInstallationService.GetInstalledModsAsync(_selectedInstance.Id, cancellationToken);
        // The lookup sets are cleared only once the list is read, so a canceled or failed read
        // keeps what an install just added.
        _installedProjectIds.Clear();
        _installedNames.Clear();
        // Cached updates for mods that are no longer installed are removed.
        var currentModIds = mods.Select(mod => mod.Id).ToHashSet();
        foreach (var staleUpdateId in _availableModUpdates.Keys.Where(id => !currentModIds.Contains(id)).ToList())
        {
            _availableModUpdates.Remove(staleUpdateId);
        }

        foreach (var mod in mods)
        {
            // A cached update is kept only if its CurrentVersionId still equals the mod's Modrinth
            // version id, ignoring case. If the file has changed since the check, the update is
            // dropped and the mod shows none.
            _availableModUpdates.TryGetValue(mod.Id, out var update);
            if (update is not null && !string.Equals(update.CurrentVersionId, mod.ModrinthVersionId, StringComparison.OrdinalIgnoreCase))
            {
                _availableModUpdates.Remove(mod.Id);
                update = null;
            }

            var viewModel = InstalledModViewModel.From(mod, update);
            _allInstalledMods.Add(viewModel);
            // The name and the file name are both added, so a result title can match either one
            // once both are normalized.
            _installedNames.Add(NormalizeContentName(mod.Name));
            _installedNames.Add(NormalizeContentName(mod.FileName));
            // Modrinth and CurseForge ids go into the same set, which is why MarkInstalledResults
            // checks a result's ProjectId against a single set for either source.
            if (!string.IsNullOrWhiteSpace(mod.ModrinthProjectId))
            {
                _installedProjectIds.Add(mod.ModrinthProjectId);
            }
            if (!string.IsNullOrWhiteSpace(mod.CurseForgeProjectId))
            {
                _installedProjectIds.Add(mod.CurseForgeProjectId);
            }
        }

        // Results are marked again now that the lookup sets match the service's list.
        MarkInstalledResults();
        ApplyInstalledModFilter(previousSelectedId);
    }

    private void ApplyInstalledModFilter(Guid? preferredSelectedId = null)
    {
        // An explicit id wins; otherwise the current selection is kept if it is still visible.
        var selectedId = preferredSelectedId ?? SelectedInstalledMod?.Id;
        InstalledMods.Clear();

        foreach (var mod in _allInstalledMods.Where(MatchesInstalledModSearch))
        {
            InstalledMods.Add(mod);
        }

        // If the preferred mod is filtered out, the first visible mod is selected, and with
        // nothing visible the selection becomes null.
        SelectedInstalledMod = InstalledMods.FirstOrDefault(mod => selectedId.HasValue && mod.Id == selectedId.Value)
            ?? InstalledMods.FirstOrDefault();

        // The summary and empty-state texts depend on both lists, so they are raised after every
        // rebuild.
        OnPropertyChanged(nameof(EmptyInstalledTitle));
        OnPropertyChanged(nameof(EmptyInstalledMessage));
        OnPropertyChanged(nameof(InstalledModSearchSummary));
        OnPropertyChanged(nameof(ToggleEnabledText));
        NotifyCommandStateChanged();
    }

    /// <summary>
    /// Each space-separated token must appear in at least one of the mod's fields (a logical AND
    /// across tokens). For example, "sod 0.5" matches a mod named Sodium whose version contains
    /// 0.5.
    /// </summary>
    private bool MatchesInstalledModSearch(InstalledModViewModel mod)
    {
        var query = InstalledModSearchQuery.Trim();
        if (query.Length == 0)
        {
            return true;
        }

        // Empty entries from repeated spaces are dropped, so "a  b" gives two tokens.
        var tokens = query.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return tokens.All(token => InstalledModContainsToken(mod, token));
    }

    private static bool InstalledModContainsToken(InstalledModViewModel mod, string token)
    {
        return ContainsToken(mod.DisplayName, token)
            || ContainsToken(mod.Name, token)
            || ContainsToken(mod.FileName, token)
            || ContainsToken(mod.VersionNumber, token)
            || ContainsToken(mod.Source, token)
            || ContainsToken(mod.Status, token)
            || ContainsToken(mod.ModrinthProjectId, token)
            || ContainsToken(mod.ModrinthVersionId, token)
            || ContainsToken(mod.CurseForgeProjectId, token)
            || ContainsToken(mod.CurseForgeFileId, token);
    }

    private static bool ContainsToken(string? value, string token)
    {
        // Null or blank fields never match, and the match ignores case.
        return !string.IsNullOrWhiteSpace(value) && value.Contains(token, StringComparison.OrdinalIgnoreCase);
    }

    private void MarkInstalledResults()
    {
        foreach (var result in Results)
        {
            // A result counts as installed by project id or by normalized title. The flag is set
            // on each row every time, so a removed mod is unmarked as well.
            result.SetInstalled(_installedProjectIds.Contains(result.ProjectId) || _installedNames.Contains(NormalizeContentName(result.Title)));
        }

        NotifyCommandStateChanged();
    }

    private void ApplySelectedInstanceState()
    {
        if (_selectedInstance is null)
        {
            SelectedInstanceName = "No instance selected";
            SelectedInstanceDetails = "Select or create a mod loader instance in Library.";
            StatusMessage = "Select a loader instance in Library before installing community mods.";
        }
        else
        {
            SelectedInstanceName = _selectedInstance.Name;
            // The details line is the Minecraft version, a dash and the loader, followed by the
            // loader version only when one is set.
            SelectedInstanceDetails = $"{_selectedInstance.MinecraftVersion} - {_selectedInstance.LoaderType}" +
                (string.IsNullOrWhiteSpace(_selectedInstance.LoaderVersion) ? string.Empty : " " + _selectedInstance.LoaderVersion);
            StatusMessage = _selectedInstance.LoaderType == LoaderType.Vanilla
                ? "Create or select a loader instance before installing mods."
                : $"{_allInstalledMods.Count} mod(s) installed for {_selectedInstance.Name}.";
        }

        // SearchHint and CompatibilityStatus are computed from _selectedInstance, which raises no
        // change itself, so they are raised here.
        OnPropertyChanged(nameof(SearchHint));
        OnPropertyChanged(nameof(CompatibilityStatus));
        NotifyCommandStateChanged();
    }

    private void ReportProgress(InstallProgress progress)
    {
        // A zero or negative total counts as one step. The shown step is one ahead of the
        // completed count and is capped at the total.
        var steps = progress.TotalSteps <= 0 ? 1 : progress.TotalSteps;
        var current = Math.Min(progress.CompletedSteps + 1, steps);
        // For example, CompletedSteps 2 of TotalSteps 5 gives step 3 and 60 percent. With
        // TotalSteps 0 the step is 1 of 1, which is 100 percent.
        ProgressPercent = Math.Clamp(current * 100d / steps, 0d, 100d);
        // The message reads "Stage (3/5)", with ": FileName" inserted after the stage when a file
        // is named.
        ProgressMessage = progress.FileName is null
            ? progress.Stage + " (" + current + "/" + steps + ")"
            : progress.Stage + ": " + progress.FileName + " (" + current + "/" + steps + ")";
    }

    private CancellationTokenSource BeginOperation(CancellationToken cancellationToken)
    {
        // Any earlier source is disposed before it is replaced. The new one is linked, so both the
        // command's token and CancelOperation cancel it.
        _activeOperationCancellation?.Dispose();
        _activeOperationCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        return _activeOperationCancellation;
    }

    private void EndOperation(CancellationTokenSource operation)
    {
        // The field is cleared only if it still holds this operation's source, so an operation
        // that ends after a newer one has started leaves the newer source in place.
        if (_activeOperationCancellation == operation)
        {
            _activeOperationCancellation = null;
        }

        operation.Dispose();
    }

    /// <summary>
    /// The Can* properties are computed and raise no change on their own. Each command's
    /// can-execute state and each bound Can* property is refreshed here after any state change.
    /// </summary>
    private void NotifyCommandStateChanged()
    {
        SearchCommand.NotifyCanExecuteChanged();
        InstallSelectedCommand.NotifyCanExecuteChanged();
        InstallResultCommand.NotifyCanExecuteChanged();
        LoadMoreResultsCommand.NotifyCanExecuteChanged();
        ImportLocalCommand.NotifyCanExecuteChanged();
        BrowseLocalCommand.NotifyCanExecuteChanged();
        CheckUpdatesCommand.NotifyCanExecuteChanged();
        UpdateSelectedCommand.NotifyCanExecuteChanged();
        UpdateAllCommand.NotifyCanExecuteChanged();
        ToggleInstalledCommand.NotifyCanExecuteChanged();
        ToggleInstalledItemCommand.NotifyCanExecuteChanged();
        RemoveInstalledCommand.NotifyCanExecuteChanged();
        CancelOperationCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanSearch));
        OnPropertyChanged(nameof(CanLoadMoreResults));
        OnPropertyChanged(nameof(CanInstallSelected));
        OnPropertyChanged(nameof(CanImportLocal));
        OnPropertyChanged(nameof(CanBrowseLocal));
        OnPropertyChanged(nameof(CanCheckUpdates));
        OnPropertyChanged(nameof(CanUpdateSelected));
        OnPropertyChanged(nameof(CanUpdateAll));
        OnPropertyChanged(nameof(CanToggleInstalled));
        OnPropertyChanged(nameof(CanRemoveInstalled));
        OnPropertyChanged(nameof(CanCancelOperation));
    }

    /// <summary>
    /// The ".jar" extension is stripped so "Sodium.jar" and "Sodium" compare equal. If
    /// nothing remains, the trimmed input is used as is.
    /// </summary>
    private static string NormalizeContentName(string value)
    {
        // Only a ".jar" extension is dropped, so a dot in a title such as "Mod 1.2" stays.
        var withoutExtension = value.EndsWith(".jar", StringComparison.OrdinalIgnoreCase) ? value[..^".jar".Length] : value;
        return (string.IsNullOrWhiteSpace(withoutExtension) ? value : withoutExtension).Trim();
    }

    partial void OnSelectedResultChanged(ModSearchResultViewModel? value)
    {
        InstallSelectedCommand.NotifyCanExecuteChanged();
        InstallResultCommand.NotifyCanExecuteChanged();
    }

    partial void OnSelectedInstalledModChanged(InstalledModViewModel? value)
    {
        // A pending confirmation is cancelled when the selection moves, so Confirm Remove cannot
        // delete a mod other than the one named.
        IsRemoveConfirmationPending = false;
        ToggleInstalledCommand.NotifyCanExecuteChanged();
        RemoveInstalledCommand.NotifyCanExecuteChanged();
        UpdateSelectedCommand.NotifyCanExecuteChanged();
        UpdateAllCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(ToggleEnabledText));
        OnPropertyChanged(nameof(CanUpdateSelected));
        OnPropertyChanged(nameof(CanUpdateAll));
    }

    partial void OnSelectedSortOptionChanged(ModFilterOption? value)
    {
        SearchCommand.NotifyCanExecuteChanged();
        // With an instance loaded and the page idle, a filter change starts a fresh search at
        // once. The returned task is not awaited, and SearchPageAsync handles its own errors.
        if (!_suppressFilterSearch && _selectedInstance is not null && !IsBusy)
        {
            SearchAsync(CancellationToken.None);
        }
    }

    partial void OnSelectedCategoryOptionChanged(ModFilterOption? value)
    {
        SearchCommand.NotifyCanExecuteChanged();
        if (!_suppressFilterSearch && _selectedInstance is not null && !IsBusy)
        {
            SearchAsync(CancellationToken.None);
        }
    }

    partial void OnSearchQueryChanged(string value)
    {
        // Editing the query caps the total at the loaded count, which turns Load More off. The
        // next page can then only come after a new Search with the edited query, so it is not
        // added to results fetched for the old one.
        _resultTotalHits = Results.Count;
        SearchCommand.NotifyCanExecuteChanged();
        LoadMoreResultsCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanLoadMoreResults));
    }

    partial void OnInstalledModSearchQueryChanged(string value)
    {
        // The filter is applied on every keystroke, and the current selection is kept if it still
        // matches.
        ApplyInstalledModFilter(SelectedInstalledMod?.Id);
    }

    partial void OnLocalJarPathChanged(string value)
    {
        ImportLocalCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsBusyChanged(bool value)
    {
        // Every command and Can* property depends on IsBusy, so all of them are refreshed.
        NotifyCommandStateChanged();
    }

    partial void OnIsRemoveConfirmationPendingChanged(bool value)
    {
        OnPropertyChanged(nameof(RemoveButtonText));
    }
}
