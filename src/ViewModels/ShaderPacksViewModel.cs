/*
 * Backs the shader pack page: it loads the selected Minecraft instance and its installed shader
 * packs, searches Modrinth in pages, and installs or updates packs through the installation
 * service. Each long action goes through BeginOperation and EndOperation, which keep the latest
 * linked cancellation source for the Cancel command, and sets IsBusy, which turns off the other
 * commands through NotifyCommandStateChanged. After a change, RefreshInstalledShaderPacksAsync
 * rebuilds the installed list and the name and project-id sets that MarkInstalledResults uses to
 * flag search results as installed. Update info from CheckUpdatesAsync is kept per file name and
 * shown on the installed list until that file or its version changes.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using NovaLauncher.Application.Interfaces;
using NovaLauncher.Application.Models;
using NovaLauncher.Domain.Entities;
using NovaLauncher.Domain.Enums;

namespace NovaLauncher.App.ViewModels;

public sealed partial class ShaderPacksViewModel : PageViewModelBase
{
    /// <summary>
    /// Sent as the search Limit. Load More uses Results.Count as the next offset, so each page is
    /// appended after the ones already loaded.
    /// </summary>
    private const int ResultsPageSize = 20;
    private readonly IInstanceWorkflowService _instanceWorkflowService;
    private readonly IModrinthClient _modrinthClient;
    private readonly IShaderPackInstallationService _shaderPackInstallationService;
    private readonly INavigationService _navigationService;
    /// <summary>
    /// Modrinth project ids of the installed packs, compared without case. This is one of the two
    /// ways MarkInstalledResults decides that a search result is installed.
    /// </summary>
    private readonly HashSet<string> _installedProjectIds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Normalized names and file names of the installed packs. A result also counts as installed
    /// when its normalized title is in this set, which covers packs that have no project id.
    /// </summary>
    private readonly HashSet<string> _installedNames = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by installed file name, ignoring case. Entries are dropped when the file is gone, when
    /// its version id no longer matches, after an update, or when the instance changes.
    /// </summary>
    private readonly Dictionary<string, InstalledShaderPackUpdateSummary> _availableUpdates = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Unfiltered installed list. InstalledShaderPacks is the view of it that passes the
    /// installed-pack search query.
    /// </summary>
    private readonly List<InstalledShaderPackViewModel> _allInstalledShaderPacks = [];
    private MinecraftInstance? _selectedInstance;
    /// <summary>
    /// Linked source of the most recent operation, or null when none is registered. Cancel only
    /// acts on this one.
    /// </summary>
    private CancellationTokenSource? _activeOperationCancellation;
    /// <summary>
    /// Id of the instance that the project-id, name and update caches were built for. RefreshAsync
    /// compares it with the newly selected instance to detect a switch.
    /// </summary>
    private Guid? _projectIdCacheInstanceId;
    /// <summary>
    /// Total hit count reported by the last search page. Together with Results.Count it decides
    /// whether more pages can be loaded.
    /// </summary>
    private int _resultTotalHits;
    /// <summary>
    /// Set while the constructor assigns the default filters, so the change handlers for sort and
    /// category do not start a search.
    /// </summary>
    private bool _suppressFilterSearch;
    /// <summary>
    /// First-load task that is shared by every caller of EnsureInitializedAsync while it runs or
    /// after it succeeds.
    /// </summary>
    private Task? _initializationTask;
    /// <summary>
    /// Set by EnsureInitializedAsync just before it starts RefreshAsync, and read and cleared by
    /// RefreshAsync at its start.
    /// </summary>
    private bool _isInitializing;

    public ObservableCollection<ModSearchResultViewModel> Results { get; } = [];
    public ObservableCollection<InstalledShaderPackViewModel> InstalledShaderPacks { get; } = [];
    /// <summary>
    /// Each Value is the sort key sent to Modrinth. The first entry is the default.
    /// </summary>
    public IReadOnlyList<ModFilterOption> SortOptions { get; } =
    [
        new("Top", "downloads"),
        new("Updated", "updated"),
        new("Newest", "newest"),
        new("Relevance", "relevance")
    ];
    /// <summary>
    /// "All" carries a null value, so no category filter is sent for it.
    /// </summary>
    public IReadOnlyList<ModFilterOption> CategoryOptions { get; } =
    [
        new("All", null),
        new("Iris", "iris"),
        new("OptiFine", "optifine"),
        new("Vanilla", "vanilla"),
        new("Potato", "potato"),
        new("Fantasy", "fantasy")
    ];

    [ObservableProperty]
    private ModSearchResultViewModel? selectedResult;

    [ObservableProperty]
    private InstalledShaderPackViewModel? selectedInstalledShaderPack;

    [ObservableProperty]
    private ModFilterOption? selectedSortOption;

    [ObservableProperty]
    private ModFilterOption? selectedCategoryOption;

    [ObservableProperty]
    private string selectedInstanceName = "No instance selected";

    [ObservableProperty]
    private string searchQuery = string.Empty;

    [ObservableProperty]
    private string installedShaderPackSearchQuery = string.Empty;

    [ObservableProperty]
    private string statusMessage = "Select an instance before installing shader packs.";

    [ObservableProperty]
    private string progressMessage = "Idle";

    [ObservableProperty]
    private double progressPercent;

    [ObservableProperty]
    private bool isInstallProgressVisible;

    [ObservableProperty]
    private bool isBusy;

    public ShaderPacksViewModel(
        IInstanceWorkflowService instanceWorkflowService,
        IModrinthClient modrinthClient,
        IShaderPackInstallationService shaderPackInstallationService,
        INavigationService navigationService)
        : base("Shader Packs", "Browse Modrinth shader packs and install them into the selected instance.")
    {
        _instanceWorkflowService = instanceWorkflowService;
        _modrinthClient = modrinthClient;
        _shaderPackInstallationService = shaderPackInstallationService;
        _navigationService = navigationService;
        // The default sort and category are set with the flag raised, so their change callbacks
        // see it and skip the automatic search.
        _suppressFilterSearch = true;
        SelectedSortOption = SortOptions[0];
        SelectedCategoryOption = CategoryOptions[0];
        _suppressFilterSearch = false;
    }

    /// <summary>
    /// Hands every caller the same task, so the first load runs only once. A cancelled or faulted
    /// task is dropped, so the next call starts a new refresh. Only the token of the call that
    /// starts the load is used.
    /// </summary>
    public Task EnsureInitializedAsync(CancellationToken cancellationToken = default)
    {
        if (_initializationTask is { IsCanceled: true } or { IsFaulted: true })
        {
            _initializationTask = null;
        }

        // This must be set before RefreshAsync is called, because RefreshAsync reads it
        // synchronously before its first await. It is true only when this call creates the task.
        _isInitializing = _initializationTask is null;
        _initializationTask ??= RefreshAsync(cancellationToken);
        return _initializationTask;
    }

    /// <summary>
    /// Chooses between three headings. For example, with 5 packs installed and a query that matches
    /// none of them, this gives "No matching shader packs".
    /// </summary>
    public string EmptyInstalledTitle => _allInstalledShaderPacks.Count == 0
        ? "No shader packs installed"
        : HasInstalledShaderPackSearchQuery && InstalledShaderPacks.Count == 0
            ? "No matching shader packs"
        : "Installed shader packs";

    /// <summary>
    /// With a query, the text reads, for example, "Showing 3 of 12 installed shader pack(s).". N0
    /// adds group separators for the current culture.
    /// </summary>
    public string InstalledShaderPackSearchSummary
    {
        get
        {
            if (_allInstalledShaderPacks.Count == 0)
            {
                return "No installed shader packs in the selected instance.";
            }

            return HasInstalledShaderPackSearchQuery
                ? string.Format(
                    CultureInfo.CurrentCulture,
                    "Showing {0:N0} of {1:N0} installed shader pack(s).",
                    InstalledShaderPacks.Count,
                    _allInstalledShaderPacks.Count)
                : string.Format(
                    CultureInfo.CurrentCulture,
                    "{0:N0} installed shader pack(s).",
                    _allInstalledShaderPacks.Count);
        }
    }
    public string SearchHint => _selectedInstance is null
            ? "Select an instance before browsing shader packs."
            : $"Browsing filters Modrinth for Minecraft {_selectedInstance.MinecraftVersion}.";

    /// <summary>
    /// Base condition for the command CanExecute checks below. While busy, every command except
    /// Cancel is disabled, and nothing can be searched without an instance.
    /// </summary>
    public bool CanSearch => !IsBusy && _selectedInstance is not null;

    /// <summary>
    /// For example, 20 loaded of 57 hits gives true. It becomes false once 57 are loaded, or after
    /// the search text is edited.
    /// </summary>
    public bool CanLoadMoreResults => CanSearch && Results.Count < _resultTotalHits;

    public bool CanInstallSelected => CanSearch && SelectedResult?.CanInstall == true;

    /// <summary>
    /// Only packs with a Modrinth source can be checked, so an instance that holds only local packs
    /// leaves this off.
    /// </summary>
    public bool CanCheckUpdates => CanSearch && _allInstalledShaderPacks.Any(pack => pack.HasModrinthSource);

    public bool CanUpdateSelected => CanSearch && SelectedInstalledShaderPack?.HasUpdate == true;

    public bool CanUpdateAll => CanSearch && _availableUpdates.Count > 0;

    public bool CanCancelOperation => IsBusy;

    private bool HasInstalledShaderPackSearchQuery => !string.IsNullOrWhiteSpace(InstalledShaderPackSearchQuery);

    /// <summary>
    /// Has no CanExecute, so a refresh is not blocked by CanSearch and works with no instance
    /// selected.
    /// </summary>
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
            // The result may be null. The steps below and ApplySelectedInstanceState all handle a
            // null instance.
            _selectedInstance = await _instanceWorkflowService.GetSelectedAsync(operation.Token);
            // The project-id, name and update caches belong to one instance. When the selected
            // instance's id differs from the cached one, including a switch to or from no
            // instance, they are emptied so stale data from another instance is never shown.
            if (_projectIdCacheInstanceId != _selectedInstance?.Id)
            {
                _installedProjectIds.Clear();
                _installedNames.Clear();
                _availableUpdates.Clear();
                _projectIdCacheInstanceId = _selectedInstance?.Id;
            }
            // Search results are dropped on each refresh, since they were filtered for the
            // Minecraft version of the instance chosen when the search ran.
            Results.Clear();
            _resultTotalHits = 0;
            await RefreshInstalledShaderPacksAsync(operation.Token);
            // Runs after the installed list is rebuilt, so the status count is current.
            ApplySelectedInstanceState();
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not refresh shader packs: " + ex.Message;
            // Later refreshes only show their failure in the status text and do not throw.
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
        // Starts from offset zero and replaces any loaded results.
        await SearchPageAsync(reset: true, cancellationToken);
    }

    [RelayCommand(CanExecute = nameof(CanLoadMoreResults))]
    private async Task LoadMoreResultsAsync(CancellationToken cancellationToken)
    {
        // Appends the next page after the results already loaded.
        await SearchPageAsync(reset: false, cancellationToken);
    }

    /// <summary>
    /// With reset, clears the results and asks for offset 0. Without it, asks for the page at the
    /// current count: with 40 loaded, offset 40 and limit 20 fetch hits 41 to 60.
    /// </summary>
    private async Task SearchPageAsync(bool reset, CancellationToken cancellationToken)
    {
        if (_selectedInstance is null)
        {
            StatusMessage = "Select an instance first.";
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

        var offset = reset ? 0 : Results.Count;
        ProgressPercent = 0;
        ProgressMessage = reset ? "Searching shader packs..." : "Loading more shader packs...";
        try
        {
            // The query is trimmed. The sort falls back to "downloads" when no option is selected,
            // and a null category sends no filter.
            var result = await _modrinthClient.SearchProjectsAsync(
                new ModrinthSearchRequest(
                    SearchQuery.Trim(),
                    ModProjectType.ShaderPack,
                    _selectedInstance.MinecraftVersion,
                    Sort: SelectedSortOption?.Value ?? "downloads",
                    Category: SelectedCategoryOption?.Value,
                    Offset: offset,
                    Limit: ResultsPageSize),
                operation.Token);

            // Taken from each page, so the Load More condition follows the latest count the server
            // reports.
            _resultTotalHits = result.TotalHits;
            foreach (var project in result.Hits)
            {
                Results.Add(ModSearchResultViewModel.From(project));
            }

            // New results are flagged against the current installed caches.
            MarkInstalledResults();
            // When loading more, the user's current selection is kept unless nothing is selected.
            if (reset || SelectedResult is null)
            {
                SelectedResult = Results.FirstOrDefault();
            }

            ProgressPercent = 100;
            var loadedCount = Results.Count;
            // For example, 40 loaded of 57 hits with an empty query gives "Showing 40 of 57 top
            // shader pack(s).".
            StatusMessage = _resultTotalHits == 0
                ? "No matching shader packs found for this instance."
                : string.IsNullOrWhiteSpace(SearchQuery)
                    ? $"Showing {loadedCount:N0} of {_resultTotalHits:N0} top shader pack(s)."
                    : $"Showing {loadedCount:N0} of {_resultTotalHits:N0} matching shader pack(s).";
            ProgressMessage = StatusMessage;
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "Shader pack search canceled.";
            ProgressMessage = StatusMessage;
        }
        catch (Exception ex)
        {
            StatusMessage = "Shader pack search failed: " + ex.Message;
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
        if (SelectedResult is not null)
        {
            await InstallProjectAsync(SelectedResult, cancellationToken);
        }
    }

    /// <summary>
    /// Takes the clicked result as the command parameter, and CanInstallResult checks that item
    /// rather than the selection.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanInstallResult))]
    private async Task InstallResultAsync(ModSearchResultViewModel? result, CancellationToken cancellationToken)
    {
        if (result is null)
        {
            return;
        }

        // Selecting the clicked item keeps the selection and Install Selected in step with what is
        // being installed.
        SelectedResult = result;
        await InstallProjectAsync(result, cancellationToken);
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
        ProgressMessage = "Checking shader pack updates...";
        try
        {
            // Asks the installation service which installed packs have newer Modrinth versions.
            var updates = await _shaderPackInstallationService.CheckForUpdatesAsync(_selectedInstance, operation.Token);
            // The whole map is replaced, so packs no longer reported lose their update badge.
            _availableUpdates.Clear();
            foreach (var update in updates)
            {
                // Keyed by file name. A later entry with the same file name overwrites the earlier
                // one.
                _availableUpdates[update.FileName] = update;
            }

            // The refresh attaches the new update info to the installed pack view models.
            await RefreshInstalledShaderPacksAsync(operation.Token);
            StatusMessage = updates.Count == 0
                ? "All installed Modrinth shader packs are up to date."
                : $"{updates.Count:N0} shader pack update(s) available.";
            ProgressPercent = 100;
            ProgressMessage = StatusMessage;
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "Shader pack update check canceled.";
            ProgressMessage = StatusMessage;
        }
        catch (Exception ex)
        {
            StatusMessage = "Shader pack update check failed: " + ex.Message;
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
        if (_selectedInstance is null || SelectedInstalledShaderPack is null)
        {
            return;
        }

        // The file name is captured before the action runs, so a change of selection during the
        // update does not change which entry is removed afterwards.
        var fileName = SelectedInstalledShaderPack.FileName;
        await RunShaderPackActionAsync(
            async (progress, operationToken) =>
            {
                var result = await _shaderPackInstallationService.UpdateAsync(
                    _selectedInstance,
                    fileName,
                    progress,
                    operationToken);
                // The entry is removed only after UpdateAsync returns without throwing.
                _availableUpdates.Remove(fileName);
                StatusMessage = $"Updated shader pack {result.ShaderPack.FileName} to {result.ShaderPack.VersionNumber}.";
            },
            cancellationToken,
            "Preparing shader pack update...",
            "Shader pack update canceled.",
            "Shader pack update failed");
    }

    [RelayCommand(CanExecute = nameof(CanUpdateAll))]
    private async Task UpdateAllAsync(CancellationToken cancellationToken)
    {
        if (_selectedInstance is null)
        {
            return;
        }

        // The count is captured before the update so the message can compare it with how many
        // packs were actually updated, for example "Updated 2 of 3".
        var expectedCount = _availableUpdates.Count;
        await RunShaderPackActionAsync(
            async (progress, operationToken) =>
            {
                var updated = await _shaderPackInstallationService.UpdateAllAsync(
                    _selectedInstance,
                    progress,
                    operationToken);
                // All pending entries are cleared, and the refresh that follows rebuilds the
                // installed list from disk.
                _availableUpdates.Clear();
                StatusMessage = updated.Count == 0
                    ? "No Modrinth shader pack updates are available."
                    : $"Updated {updated.Count:N0} of {expectedCount:N0} available shader pack(s).";
            },
            cancellationToken,
            "Preparing all shader pack updates...",
            "Shader pack updates canceled.",
            "Shader pack updates failed");
    }

    [RelayCommand(CanExecute = nameof(CanCancelOperation))]
    private void CancelOperation()
    {
        // This only requests cancellation. The running method's catch block sets the final
        // message, and its finally block disposes the source.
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

        // The details page gets a callback that runs this view model's install path, so an install
        // started there uses the same busy state, caches and progress.
        _navigationService.NavigateTo<ModLibraryItemDetailsViewModel>(
            ModLibraryDetailsRequest.FromSearch(
                result,
                "Community shader pack",
                cancellationToken => InstallProjectAsync(result, cancellationToken)));
    }

    [RelayCommand]
    private void OpenInstalledShaderPackDetails(InstalledShaderPackViewModel? pack)
    {
        if (pack is null)
        {
            return;
        }

        _navigationService.NavigateTo<ModLibraryItemDetailsViewModel>(
            ModLibraryDetailsRequest.FromInstalledShaderPack(
                pack,
                _selectedInstance));
    }

    /// <summary>
    /// Mirrors CanInstallSelected, but for the item passed as the command parameter.
    /// </summary>
    private bool CanInstallResult(ModSearchResultViewModel? result)
    {
        return CanSearch && result?.CanInstall == true;
    }

    /// <summary>
    /// Installs a search result into the selected instance by slug and shows progress. Installs
    /// already known from the caches are refused with a message and no download.
    /// </summary>
    private async Task InstallProjectAsync(ModSearchResultViewModel result, CancellationToken cancellationToken)
    {
        if (_selectedInstance is null)
        {
            return;
        }

        if (result.IsInstalled)
        {
            StatusMessage = $"{result.Title} is already installed for this instance.";
            NotifyCommandStateChanged();
            return;
        }

        // BeginInstall and EndInstall bracket the per-result install state. EndInstall runs in the
        // finally block, so it follows success, cancel and failure alike.
        result.BeginInstall();
        var operation = BeginOperation(cancellationToken);
        IsBusy = true;
        IsInstallProgressVisible = true;
        ProgressPercent = 0;
        ProgressMessage = "Preparing shader pack install...";
        try
        {
            // Progress<T> posts each report to the context it was created on, so ReportProgress
            // can set bound properties when the command runs on the UI thread.
            var progress = new Progress<InstallProgress>(ReportProgress);
            var installed = await _shaderPackInstallationService.InstallFromModrinthAsync(
                _selectedInstance,
                result.Slug,
                progress,
                operation.Token);

            // The caches are updated at once so the result shows as installed even if the refresh
            // below fails. The refresh then rebuilds both sets from disk; it is not cancelled with
            // the install, which is done by now.
            _installedProjectIds.Add(result.ProjectId);
            _installedNames.Add(NormalizeContentName(result.Title));
            _installedNames.Add(NormalizeContentName(installed.ShaderPack.Name));
            _installedNames.Add(NormalizeContentName(installed.ShaderPack.FileName));
            result.SetInstalled(true);
            StatusMessage = $"Installed shader pack {installed.ShaderPack.FileName}.";
            ProgressPercent = 100;
            ProgressMessage = StatusMessage;
            await RefreshInstalledShaderPacksAsync(CancellationToken.None);
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "Shader pack install canceled.";
            ProgressMessage = StatusMessage;
            // The error is also stored on the result so its own row can show it.
            result.SetInstallError(StatusMessage);
        }
        catch (Exception ex)
        {
            StatusMessage = "Shader pack install failed: " + ex.Message;
            ProgressMessage = StatusMessage;
            result.SetInstallError(StatusMessage);
        }
        finally
        {
            EndOperation(operation);
            result.EndInstall();
            IsInstallProgressVisible = false;
            IsBusy = false;
            NotifyCommandStateChanged();
        }
    }

    /// <summary>
    /// Shared wrapper for the update commands. The action sets StatusMessage on success, and the
    /// wrapper copies it to ProgressMessage and then refreshes the installed list. That refresh
    /// uses the operation token, so a cancel during it is reported with the canceled message.
    /// </summary>
    private async Task RunShaderPackActionAsync(
        Func<IProgress<InstallProgress>, CancellationToken, Task> action,
        CancellationToken cancellationToken,
        string preparingMessage,
        string canceledMessage,
        string failurePrefix)
    {
        var operation = BeginOperation(cancellationToken);
        IsBusy = true;
        IsInstallProgressVisible = true;
        ProgressPercent = 0;
        ProgressMessage = preparingMessage;
        try
        {
            var progress = new Progress<InstallProgress>(ReportProgress);
            await action(progress, operation.Token);
            ProgressPercent = 100;
            // Copies the message that the action just set.
            ProgressMessage = StatusMessage;
            await RefreshInstalledShaderPacksAsync(operation.Token);
        }
        catch (OperationCanceledException)
        {
            StatusMessage = canceledMessage;
            ProgressMessage = StatusMessage;
        }
        catch (Exception ex)
        {
            StatusMessage = failurePrefix + ": " + ex.Message;
            ProgressMessage = StatusMessage;
        }
        finally
        {
            EndOperation(operation);
            IsBusy = false;
            NotifyCommandStateChanged();
        }
    }

    /// <summary>
    /// Reloads the installed packs of the selected instance, rebuilds the installed caches,
    /// reconciles pending updates, and then reapplies the search filter and selection.
    /// </summary>
    private async Task RefreshInstalledShaderPacksAsync(CancellationToken cancellationToken)
    {
        // The selection is saved before the lists are cleared, so the same file can be selected
        // again afterwards.
        var previousSelectedFileName = SelectedInstalledShaderPack?.FileName;
        _allInstalledShaderPacks.Clear();
        InstalledShaderPacks.Clear();

        // With no instance, every cache is emptied and all results are marked as not installed.
        if (_selectedInstance is null)
        {
            SelectedInstalledShaderPack = null;
            _installedNames.Clear();
            _installedProjectIds.Clear();
            _availableUpdates.Clear();
            MarkInstalledResults();
            OnPropertyChanged(nameof(EmptyInstalledTitle));
            OnPropertyChanged(nameof(InstalledShaderPackSearchSummary));
            return;
        }

        var packs = await _shaderPackInstallationService.GetInstalledShaderPacksAsync(
            _selectedInstance,
            cancellationToken);
        // Both name sets are rebuilt from disk once the list is read, so a cancelled or failed
        // read keeps them. Entries added by an install survive only if the installation service
        // lists that pack.
        _installedNames.Clear();
        _installedProjectIds.Clear();
        // Current file names are collected so update entries for removed files can be dropped.
        var currentFileNames = packs
            .Select(pack => pack.FileName)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // ToList takes a copy of the keys, because the dictionary cannot be changed while it is
        // being enumerated.
        foreach (var stale in _availableUpdates.Keys
                     .Where(fileName => !currentFileNames.Contains(fileName))
                     .ToList())
        {
            _availableUpdates.Remove(stale);
        }

        foreach (var pack in packs)
        {
            _availableUpdates.TryGetValue(pack.FileName, out var update);
            // An update is discarded when the pack's version id no longer matches the version the
            // check was made against, for example after the file was replaced.
            if (update is not null &&
                !string.Equals(update.CurrentVersionId, pack.ModrinthVersionId, StringComparison.OrdinalIgnoreCase))
            {
                _availableUpdates.Remove(pack.FileName);
                update = null;
            }

            _allInstalledShaderPacks.Add(InstalledShaderPackViewModel.From(pack, update));

            _installedNames.Add(NormalizeContentName(pack.Name));
            _installedNames.Add(NormalizeContentName(pack.FileName));
            // Packs without a project id can only be matched by name.
            if (!string.IsNullOrWhiteSpace(pack.ModrinthProjectId))
            {
                _installedProjectIds.Add(pack.ModrinthProjectId);
            }
        }

        MarkInstalledResults();
        ApplyInstalledShaderPackFilter(previousSelectedFileName);
    }

    /// <summary>
    /// Rebuilds the visible list from the full list. It keeps the preferred file selected if it
    /// still passes the filter, otherwise it selects the first visible pack, or nothing when the
    /// list is empty.
    /// </summary>
    private void ApplyInstalledShaderPackFilter(string? preferredSelectedFileName = null)
    {
        // A null preference falls back to the current selection.
        var selectedFileName = preferredSelectedFileName ?? SelectedInstalledShaderPack?.FileName;
        InstalledShaderPacks.Clear();

        foreach (var pack in _allInstalledShaderPacks.Where(MatchesInstalledShaderPackSearch))
        {
            InstalledShaderPacks.Add(pack);
        }

        SelectedInstalledShaderPack =
            InstalledShaderPacks.FirstOrDefault(pack =>
                pack.FileName.Equals(selectedFileName, StringComparison.OrdinalIgnoreCase))
            ?? InstalledShaderPacks.FirstOrDefault();
        OnPropertyChanged(nameof(EmptyInstalledTitle));
        OnPropertyChanged(nameof(InstalledShaderPackSearchSummary));
        NotifyCommandStateChanged();
    }

    /// <summary>
    /// Splits the query on spaces, and every token must match some field. For example, "iris 1.20"
    /// needs both "iris" and "1.20" to appear somewhere in the pack.
    /// </summary>
    private bool MatchesInstalledShaderPackSearch(InstalledShaderPackViewModel pack)
    {
        var query = InstalledShaderPackSearchQuery.Trim();
        if (query.Length == 0)
        {
            return true;
        }

        return query
            .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .All(token => InstalledShaderPackContainsToken(pack, token));
    }

    /// <summary>
    /// A token matches when any one of these fields contains it, ignoring case.
    /// </summary>
    private static bool InstalledShaderPackContainsToken(InstalledShaderPackViewModel pack, string token)
    {
        return ContainsToken(pack.DisplayName, token)
            || ContainsToken(pack.Name, token)
            || ContainsToken(pack.VersionNumber, token)
            || ContainsToken(pack.FileName, token)
            || ContainsToken(pack.FilePath, token)
            || ContainsToken(pack.Source, token)
            || ContainsToken(pack.Status, token)
            || ContainsToken(pack.ModrinthProjectId, token)
            || ContainsToken(pack.ModrinthVersionId, token)
            || ContainsToken(pack.LatestVersionNumber, token);
    }

    /// <summary>
    /// Sets the installed flag on every loaded search result from both caches, so a result with an
    /// unknown project id can still match by title.
    /// </summary>
    private void MarkInstalledResults()
    {
        foreach (var result in Results)
        {
            // The title is normalized the same way as the cached names, so a title "Pack" matches
            // an installed "Pack.zip".
            result.SetInstalled(_installedProjectIds.Contains(result.ProjectId)
                || _installedNames.Contains(NormalizeContentName(result.Title)));
        }

        NotifyCommandStateChanged();
    }

    /// <summary>
    /// Updates the instance name and status text, and notifies SearchHint, which depends on the
    /// instance's Minecraft version.
    /// </summary>
    private void ApplySelectedInstanceState()
    {
        if (_selectedInstance is null)
        {
            SelectedInstanceName = "No instance selected";
            StatusMessage = "Select an instance before installing shader packs.";
        }
        else
        {
            SelectedInstanceName = _selectedInstance.Name;
            StatusMessage = $"{_allInstalledShaderPacks.Count} shader pack(s) installed for {_selectedInstance.Name}.";
        }

        OnPropertyChanged(nameof(SearchHint));
        NotifyCommandStateChanged();
    }

    /// <summary>
    /// Treats the reported step as finished. For example, 4 total steps and CompletedSteps 1 give
    /// 2/4 and 50%. A total of zero or less is treated as 1, which gives 1/1 and 100%.
    /// </summary>
    private void ReportProgress(InstallProgress progress)
    {
        var total = progress.TotalSteps <= 0 ? 1 : progress.TotalSteps;
        var completed = Math.Min(progress.CompletedSteps + 1, total);
        ProgressPercent = Math.Clamp(completed * 100d / total, 0, 100);
        ProgressMessage = progress.FileName is null
            ? $"{progress.Stage} ({completed}/{total})"
            : $"{progress.Stage}: {progress.FileName} ({completed}/{total})";
    }

    /// <summary>
    /// The new source is linked to the command's token, so either that token or Cancel can stop the
    /// operation. The previous source is disposed when it is replaced.
    /// </summary>
    private CancellationTokenSource BeginOperation(CancellationToken cancellationToken)
    {
        _activeOperationCancellation?.Dispose();
        _activeOperationCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        return _activeOperationCancellation;
    }

    /// <summary>
    /// Clears the field only when it still points to this operation, so a newer operation that
    /// started in the meantime keeps its source for Cancel.
    /// </summary>
    private void EndOperation(CancellationTokenSource operation)
    {
        if (ReferenceEquals(_activeOperationCancellation, operation))
        {
            _activeOperationCancellation = null;
        }

        operation.Dispose();
    }

    /// <summary>
    /// Re-evaluates every command's CanExecute and raises change notifications for the matching Can
    /// properties that the view binds to.
    /// </summary>
    private void NotifyCommandStateChanged()
    {
        SearchCommand.NotifyCanExecuteChanged();
        InstallSelectedCommand.NotifyCanExecuteChanged();
        InstallResultCommand.NotifyCanExecuteChanged();
        LoadMoreResultsCommand.NotifyCanExecuteChanged();
        CheckUpdatesCommand.NotifyCanExecuteChanged();
        UpdateSelectedCommand.NotifyCanExecuteChanged();
        UpdateAllCommand.NotifyCanExecuteChanged();
        CancelOperationCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanSearch));
        OnPropertyChanged(nameof(CanLoadMoreResults));
        OnPropertyChanged(nameof(CanInstallSelected));
        OnPropertyChanged(nameof(CanCheckUpdates));
        OnPropertyChanged(nameof(CanUpdateSelected));
        OnPropertyChanged(nameof(CanUpdateAll));
        OnPropertyChanged(nameof(CanCancelOperation));
    }

    /// <summary>
    /// Both install commands depend on the selected result.
    /// </summary>
    partial void OnSelectedResultChanged(ModSearchResultViewModel? value)
    {
        InstallSelectedCommand.NotifyCanExecuteChanged();
        InstallResultCommand.NotifyCanExecuteChanged();
    }

    partial void OnSelectedInstalledShaderPackChanged(InstalledShaderPackViewModel? value)
    {
        UpdateSelectedCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanUpdateSelected));
    }

    /// <summary>
    /// Changing the sort starts a new search at once when an instance is selected and nothing is
    /// running. The discarded task is handled by SearchPageAsync, which catches its own exceptions.
    /// Its None token means only Cancel can stop it.
    /// </summary>
    partial void OnSelectedSortOptionChanged(ModFilterOption? value)
    {
        SearchCommand.NotifyCanExecuteChanged();
        if (!_suppressFilterSearch && _selectedInstance is not null && !IsBusy)
        {
            _ = SearchAsync(CancellationToken.None);
        }
    }

    /// <summary>
    /// Same rule as the sort handler: a category change re-runs the search at once when allowed.
    /// </summary>
    partial void OnSelectedCategoryOptionChanged(ModFilterOption? value)
    {
        SearchCommand.NotifyCanExecuteChanged();
        if (!_suppressFilterSearch && _selectedInstance is not null && !IsBusy)
        {
            _ = SearchAsync(CancellationToken.None);
        }
    }

    /// <summary>
    /// Setting the total to the loaded count turns off Load More, because the next offset would
    /// page through the old query. A new search turns it back on.
    /// </summary>
    partial void OnSearchQueryChanged(string value)
    {
        _resultTotalHits = Results.Count;
        SearchCommand.NotifyCanExecuteChanged();
        LoadMoreResultsCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanLoadMoreResults));
    }

    /// <summary>
    /// Filtering runs locally on every keystroke and keeps the current selection when it still
    /// matches.
    /// </summary>
    partial void OnInstalledShaderPackSearchQueryChanged(string value)
    {
        ApplyInstalledShaderPackFilter(SelectedInstalledShaderPack?.FileName);
    }

    /// <summary>
    /// Every Can property includes IsBusy, so all commands are re-evaluated whenever it changes.
    /// </summary>
    partial void OnIsBusyChanged(bool value)
    {
        NotifyCommandStateChanged();
    }

    private static string NormalizeContentName(string value)
    {
        // File names lose their ".zip" extension so "pack.zip" and a title "pack" compare equal,
        // while a dot in a title such as "Pack 1.2" stays. If no base name remains, the trimmed
        // original value is used instead.
        var baseName = value.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) ? value[..^".zip".Length] : value;
        // The extension check runs before the trim, so " pack.zip " with a trailing space keeps
        // its ".zip". A value of only ".zip" comes back unchanged.
        return (string.IsNullOrWhiteSpace(baseName) ? value : baseName).Trim();
    }

    private static bool ContainsToken(string? value, string token)
    {
        // Null or blank fields never match, so empty optional fields such as the project id cannot
        // satisfy a token.
        return !string.IsNullOrWhiteSpace(value) && value.Contains(token, StringComparison.OrdinalIgnoreCase);
    }
}
