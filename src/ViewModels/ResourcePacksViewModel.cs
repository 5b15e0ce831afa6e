/*
 * Drives a page that searches community resource packs for the selected instance, installs them,
 * and tracks installed packs and their updates. RefreshAsync loads the selected instance and reads
 * its installed packs, rebuilding case-insensitive sets of project ids and normalized names.
 * MarkInstalledResults uses those sets to flag search hits as installed. Searches fetch pages of
 * twenty, appending on load-more and replacing the list on a new search or filter change.
 * Long-running work goes through BeginOperation and EndOperation, which keep one cancellation
 * source for CancelOperation, and sets IsBusy so the command gates re-evaluate. Update results
 * from CheckUpdatesAsync are kept by file name and pruned whenever the installed list is re-read.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NovaLauncher.Application.Interfaces;
using NovaLauncher.Application.Models;
using NovaLauncher.Domain.Entities;

namespace NovaLauncher.App.ViewModels;

public sealed partial class ResourcePacksViewModel : PageViewModelBase
{
    /// <summary>
    /// Sent as the request limit. Load-more uses Results.Count as the next offset, so after two
    /// full pages the third request starts at 40.
    /// </summary>
    private const int ResultsPageSize = 20;
    private readonly IInstanceWorkflowService _instanceWorkflowService;
    private readonly ICommunityProjectSearchService _communitySearchService;
    private readonly IResourcePackInstallationService _resourcePackInstallationService;
    private readonly INavigationService _navigationService;
    /// <summary>
    /// Holds Modrinth and CurseForge project ids of installed packs in one set, so a hit from
    /// either source matches by id.
    /// </summary>
    private readonly HashSet<string> _installedProjectIds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds normalized pack names and file names, used to flag hits whose id is unknown but whose
    /// title matches an installed pack.
    /// </summary>
    private readonly HashSet<string> _installedNames = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by installed file name. CheckUpdatesAsync fills it; entries leave on update, on an
    /// instance switch, or when a refresh finds the file gone or its version changed.
    /// </summary>
    private readonly Dictionary<string, InstalledResourcePackUpdateSummary> _availableUpdates = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The unfiltered installed list. InstalledResourcePacks is the view of it that passes the
    /// installed-pack search.
    /// </summary>
    private readonly List<InstalledResourcePackViewModel> _allInstalledResourcePacks = [];
    private MinecraftInstance? _selectedInstance;
    /// <summary>
    /// Source of the newest running operation, or null when idle. CancelOperation cancels only this
    /// one.
    /// </summary>
    private CancellationTokenSource? _activeOperationCancellation;
    /// <summary>
    /// Id of the instance the lookup caches belong to. RefreshAsync compares it with the newly
    /// selected instance to decide whether to clear them.
    /// </summary>
    private Guid? _projectIdCacheInstanceId;
    /// <summary>
    /// Total hit count reported by the last search page, compared with Results.Count to enable
    /// load-more.
    /// </summary>
    private int _resultTotalHits;
    /// <summary>
    /// While true, changing the sort or category option does not start a search.
    /// </summary>
    private bool _suppressFilterSearch;
    /// <summary>
    /// The first-load task shared by every EnsureInitializedAsync caller.
    /// </summary>
    private Task? _initializationTask;
    /// <summary>
    /// Set just before EnsureInitializedAsync starts RefreshAsync, so that call knows it is the
    /// first load.
    /// </summary>
    private bool _isInitializing;

    public ObservableCollection<ModSearchResultViewModel> Results { get; } = [];

    public ObservableCollection<InstalledResourcePackViewModel> InstalledResourcePacks { get; } = [];

    /// <summary>
    /// The first entry is the default, and its value matches the "downloads" fallback used when no
    /// sort option is selected.
    /// </summary>
    public IReadOnlyList<ModFilterOption> SortOptions { get; } =
    [
        new("Top", "downloads"),
        new("Updated", "updated"),
        new("Newest", "newest"),
        new("Relevance", "relevance")
    ];

    /// <summary>
    /// "All" has a null value, so no category facet is sent with the search.
    /// </summary>
    public IReadOnlyList<ModFilterOption> CategoryOptions { get; } =
    [
        new("All", null),
        new("16x", "16x"),
        new("32x", "32x"),
        new("64x", "64x"),
        new("128x", "128x"),
        new("Realistic", "realistic"),
        new("Simplistic", "simplistic"),
        new("Themed", "themed")
    ];

    [ObservableProperty]
    private string selectedInstanceName = "No instance selected";

    [ObservableProperty]
    private ModSearchResultViewModel? selectedResult;

    [ObservableProperty]
    private InstalledResourcePackViewModel? selectedInstalledResourcePack;

    [ObservableProperty]
    private ModFilterOption? selectedSortOption;

    [ObservableProperty]
    private ModFilterOption? selectedCategoryOption;

    [ObservableProperty]
    private string searchQuery = string.Empty;

    [ObservableProperty]
    private string installedResourcePackSearchQuery = string.Empty;

    [ObservableProperty]
    private string statusMessage = "Select an instance before installing resource packs.";

    [ObservableProperty]
    private string progressMessage = "Idle";

    [ObservableProperty]
    private double progressPercent;

    [ObservableProperty]
    private bool isInstallProgressVisible;

    [ObservableProperty]
    private bool isBusy;

    public ResourcePacksViewModel(
        IInstanceWorkflowService instanceWorkflowService,
        ICommunityProjectSearchService communitySearchService,
        IResourcePackInstallationService resourcePackInstallationService,
        INavigationService navigationService)
        : base("Resource Packs", "Browse Modrinth resource packs and install them into the selected instance.")
    {
        _instanceWorkflowService = instanceWorkflowService;
        _communitySearchService = communitySearchService;
        _resourcePackInstallationService = resourcePackInstallationService;
        _navigationService = navigationService;
        // The generated setters below call the filter change handlers, which would otherwise try
        // to start a search during construction.
        _suppressFilterSearch = true;
        SelectedSortOption = SortOptions[0];
        SelectedCategoryOption = CategoryOptions[0];
        _suppressFilterSearch = false;
    }

    public Task EnsureInitializedAsync(CancellationToken cancellationToken = default)
    {
        // A canceled or faulted first load is forgotten so the next call starts it again. A
        // completed one is kept, so later calls do not reload.
        if (_initializationTask is { IsCanceled: true } or { IsFaulted: true })
        {
            _initializationTask = null;
        }

        // True only when this call is about to create the task. RefreshAsync reads and clears it
        // before its first await, so the flag applies to that one run.
        _isInitializing = _initializationTask is null;
        // Storing the task means concurrent callers await the same load instead of starting
        // several.
        return _initializationTask ??= RefreshAsync(cancellationToken);
    }

    /// <summary>
    /// Picks one of three titles: nothing installed, a filter that hides every pack, or the plain
    /// list heading.
    /// </summary>
    public string EmptyInstalledTitle => _allInstalledResourcePacks.Count == 0
        ? "No resource packs installed"
        : HasInstalledResourcePackSearchQuery && InstalledResourcePacks.Count == 0
            ? "No matching resource packs"
            : "Installed resource packs";

    /// <summary>
    /// With a query set this reads, for example, "Showing 3 of 12 installed resource pack(s)."
    /// </summary>
    public string InstalledResourcePackSearchSummary => _allInstalledResourcePacks.Count == 0
        ? "No installed resource packs in the selected instance."
        : HasInstalledResourcePackSearchQuery
            ? string.Format(
                CultureInfo.CurrentCulture,
                "Showing {0:N0} of {1:N0} installed resource pack(s).",
                InstalledResourcePacks.Count,
                _allInstalledResourcePacks.Count)
            : string.Format(
                CultureInfo.CurrentCulture,
                "{0:N0} installed resource pack(s).",
                _allInstalledResourcePacks.Count);

    public string SearchHint => _selectedInstance is null
        ? "Select an instance before browsing resource packs."
        : $"Browsing filters Modrinth and CurseForge for Minecraft {_selectedInstance.MinecraftVersion}.";

    /// <summary>
    /// Every other gate except CanCancelOperation includes this one, so while busy or with no
    /// instance all action commands are disabled.
    /// </summary>
    public bool CanSearch => !IsBusy && _selectedInstance is not null;

    /// <summary>
    /// With 20 shown of 57 hits this is true. It turns false once every hit is loaded or after the
    /// search text changes.
    /// </summary>
    public bool CanLoadMoreResults => CanSearch && Results.Count < _resultTotalHits;

    public bool CanInstallSelected => CanSearch && SelectedResult?.CanInstall == true;

    /// <summary>
    /// Only packs with a Modrinth source count, so an instance holding only other packs cannot
    /// start a check.
    /// </summary>
    public bool CanCheckUpdates => CanSearch && _allInstalledResourcePacks.Any(pack => pack.HasModrinthSource);

    public bool CanUpdateSelected => CanSearch && SelectedInstalledResourcePack?.HasUpdate == true;

    /// <summary>
    /// Reads the cached update map, not the current selection.
    /// </summary>
    public bool CanUpdateAll => CanSearch && _availableUpdates.Count > 0;

    public bool CanCancelOperation => IsBusy;

    private bool HasInstalledResourcePackSearchQuery => !string.IsNullOrWhiteSpace(InstalledResourcePackSearchQuery);

    /// <summary>
    /// Has no CanExecute gate, so a refresh can start while another operation is running.
    /// BeginOperation then replaces the tracked source.
    /// </summary>
    [RelayCommand]
    private async Task RefreshAsync(CancellationToken cancellationToken)
    {
        // Only the first load passes its failure on, so that EnsureInitializedAsync retries it.
        var isInitialization = _isInitializing;
        // Clearing the flag right away means later manual refreshes report errors only in the
        // status text.
        _isInitializing = false;
        // The refresh has its own operation source, so Cancel stops it as it stops the others.
        var operation = BeginOperation(cancellationToken);
        IsBusy = true;
        try
        {
            // ConfigureAwait(true) resumes on the captured context, which the following steps need
            // because they change observable collections and properties.
            _selectedInstance = await _instanceWorkflowService.GetSelectedAsync(operation.Token).ConfigureAwait(true);
            // Cached project ids, names and update results belong to one instance. Switching
            // instances, including to none, throws them away before anything is shown for the new
            // one.
            if (_projectIdCacheInstanceId != _selectedInstance?.Id)
            {
                _installedProjectIds.Clear();
                _installedNames.Clear();
                _availableUpdates.Clear();
                _projectIdCacheInstanceId = _selectedInstance?.Id;
            }

            // Results from a previous search may not fit this instance. Zeroing the total also
            // disables load-more.
            Results.Clear();
            _resultTotalHits = 0;
            await RefreshInstalledResourcePacksAsync(operation.Token).ConfigureAwait(true);
            // Runs after the installed list is read because the status text it sets includes the
            // installed count.
            ApplySelectedInstanceState();
        }
        catch (Exception exception)
        {
            StatusMessage = "Could not refresh resource packs: " + exception.Message;
            if (isInitialization)
            {
                // Rethrowing makes the first-load task faulted or canceled, which
                // EnsureInitializedAsync treats as a reason to try again.
                throw;
            }
        }
        finally
        {
            // EndOperation runs before IsBusy is cleared, so the cancel command is disabled only
            // once no source is tracked.
            EndOperation(operation);
            IsBusy = false;
            NotifyCommandStateChanged();
        }
    }

    [RelayCommand(CanExecute = nameof(CanSearch))]
    private async Task SearchAsync(CancellationToken cancellationToken)
    {
        // A new search starts from offset zero and replaces the result list.
        await SearchPageAsync(reset: true, cancellationToken).ConfigureAwait(true);
    }

    [RelayCommand(CanExecute = nameof(CanLoadMoreResults))]
    private async Task LoadMoreResultsAsync(CancellationToken cancellationToken)
    {
        // Load-more keeps the current results and requests the page that follows them.
        await SearchPageAsync(reset: false, cancellationToken).ConfigureAwait(true);
    }

    private async Task SearchPageAsync(bool reset, CancellationToken cancellationToken)
    {
        // The filter change handlers and the detail page can reach this path, so the instance is
        // checked here as well as in the command gate.
        if (_selectedInstance is null)
        {
            StatusMessage = "Select an instance first.";
            return;
        }

        var operation = BeginOperation(cancellationToken);
        IsBusy = true;
        // The list is cleared before the request, so a failed or canceled new search leaves it
        // empty. Load-more keeps what is shown.
        if (reset)
        {
            Results.Clear();
            _resultTotalHits = 0;
            SelectedResult = null;
        }

        // The offset is the number already shown. For example, it is 40 after two pages of 20.
        var offset = reset ? 0 : Results.Count;
        ProgressPercent = 0;
        ProgressMessage = reset ? "Searching resource packs..." : "Loading more resource packs...";
        try
        {
            // No loader filter is sent, and the category facet is null when "All" is chosen.
            var request = new CommunityProjectSearchRequest(
                SearchQuery.Trim(),
                NovaLauncher.Domain.Enums.ModProjectType.ResourcePack,
                _selectedInstance.MinecraftVersion,
                LoaderType: null,
                SortOption: SelectedSortOption?.Value ?? "downloads",
                CategoryFacet: SelectedCategoryOption?.Value,
                Offset: offset,
                Limit: ResultsPageSize);
            var result = await _communitySearchService.SearchAsync(request, operation.Token).ConfigureAwait(true);
            // Each page's total replaces the earlier one, so load-more follows the latest count
            // from the service.
            _resultTotalHits = result.TotalHits;
            foreach (var hit in result.Hits)
            {
                Results.Add(ModSearchResultViewModel.From(hit));
            }

            // New hits are checked against the cached installed sets; the pack list is not read
            // again.
            MarkInstalledResults();
            // Load-more keeps the user's selection and only picks the first row when nothing is
            // selected.
            if (reset || SelectedResult is null)
            {
                SelectedResult = Results.FirstOrDefault();
            }

            ProgressPercent = 100;
            var shown = Results.Count;
            // The service warning is appended after a leading space, or nothing is added when
            // there is no warning.
            var warning = string.IsNullOrWhiteSpace(result.WarningMessage) ? string.Empty : " " + result.WarningMessage;
            // Zero hits gives the "no matching" text. Otherwise an empty query reads as "top", for
            // example "Showing 20 of 57 top resource pack(s)", and a query reads as "matching".
            StatusMessage = _resultTotalHits == 0
                ? "No matching resource packs found for this instance." + warning
                : string.IsNullOrWhiteSpace(SearchQuery)
                    ? $"Showing {shown:N0} of {_resultTotalHits:N0} top resource pack(s).{warning}"
                    : $"Showing {shown:N0} of {_resultTotalHits:N0} matching resource pack(s).{warning}";
            ProgressMessage = StatusMessage;
        }
        catch (OperationCanceledException)
        {
            // Hits already added by earlier pages stay listed after a cancel.
            StatusMessage = "Resource pack search canceled.";
            ProgressMessage = StatusMessage;
        }
        catch (Exception exception)
        {
            StatusMessage = "Resource pack search failed: " + exception.Message;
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
            await InstallProjectAsync(SelectedResult, cancellationToken).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Takes the hit as the command parameter, as a row button does, and CanInstallResult checks
    /// that specific hit.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanInstallResult))]
    private async Task InstallResultAsync(ModSearchResultViewModel? result, CancellationToken cancellationToken)
    {
        if (result is null)
        {
            return;
        }

        // Selecting the row first keeps the selection in step with the pack being installed.
        SelectedResult = result;
        await InstallProjectAsync(result, cancellationToken).ConfigureAwait(true);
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
        ProgressMessage = "Checking resource pack updates...";
        try
        {
            var updates = await _resourcePackInstallationService
                .CheckForUpdatesAsync(_selectedInstance, operation.Token)
                .ConfigureAwait(true);
            // The map is replaced only after the service returns, so a failed or canceled check
            // keeps the previous results.
            _availableUpdates.Clear();
            foreach (var update in updates)
            {
                // Keyed by file name. If the service returns two updates for one file, the later
                // one wins.
                _availableUpdates[update.FileName] = update;
            }

            // Re-reading the list attaches each update to its row and drops any update whose file
            // or version no longer matches.
            await RefreshInstalledResourcePacksAsync(operation.Token).ConfigureAwait(true);
            // The count comes from the service's list, so it can differ from the map if file names
            // repeated.
            StatusMessage = updates.Count == 0
                ? "All installed Modrinth resource packs are up to date."
                : $"{updates.Count:N0} resource pack update(s) available.";
            ProgressPercent = 100;
            ProgressMessage = StatusMessage;
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "Resource pack update check canceled.";
            ProgressMessage = StatusMessage;
        }
        catch (Exception exception)
        {
            StatusMessage = "Resource pack update check failed: " + exception.Message;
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
        if (_selectedInstance is null || SelectedInstalledResourcePack is null)
        {
            return;
        }

        // The file name is captured first because the refresh inside the action rebuilds the rows
        // and may change the selection.
        var fileName = SelectedInstalledResourcePack.FileName;
        // The action only sets StatusMessage on success. RunResourcePackActionAsync then copies it
        // to the progress text and refreshes the list.
        await RunResourcePackActionAsync(async (progress, operationToken) =>
        {
            var result = await _resourcePackInstallationService
                .UpdateAsync(_selectedInstance!, fileName, progress, operationToken)
                .ConfigureAwait(true);
            // Removed at once so the refresh does not attach the old update to the new file. The
            // refresh would also drop it if the version id changed.
            _availableUpdates.Remove(fileName);
            StatusMessage = $"Updated resource pack {result.ResourcePack.FileName} to {result.ResourcePack.VersionNumber}.";
        }, cancellationToken, "Preparing resource pack update...", "Resource pack update canceled.", "Resource pack update failed").ConfigureAwait(true);
    }

    [RelayCommand(CanExecute = nameof(CanUpdateAll))]
    private async Task UpdateAllAsync(CancellationToken cancellationToken)
    {
        if (_selectedInstance is null)
        {
            return;
        }

        // Taken before the update runs, so the text reads, for example, "Updated 3 of 4 available
        // resource pack(s)."
        var expectedCount = _availableUpdates.Count;
        await RunResourcePackActionAsync(async (progress, operationToken) =>
        {
            var updated = await _resourcePackInstallationService
                .UpdateAllAsync(_selectedInstance!, progress, operationToken)
                .ConfigureAwait(true);
            // The whole map is cleared even when fewer packs were updated than expected, so
            // another check is needed before any remaining updates show again.
            _availableUpdates.Clear();
            StatusMessage = updated.Count == 0
                ? "No Modrinth resource pack updates are available."
                : $"Updated {updated.Count:N0} of {expectedCount:N0} available resource pack(s).";
        }, cancellationToken, "Preparing all resource pack updates...", "Resource pack updates canceled.", "Resource pack updates failed").ConfigureAwait(true);
    }

    [RelayCommand(CanExecute = nameof(CanCancelOperation))]
    private void CancelOperation()
    {
        // Cancels the linked source of the newest operation; that operation sees it through its
        // token and writes its own canceled message when it ends.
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

        // The details page receives a callback to InstallProjectAsync, so installing from there
        // uses this page's busy state, progress and installed sets.
        _navigationService.NavigateTo<ModLibraryItemDetailsViewModel>(
            ModLibraryDetailsRequest.FromSearch(
                result,
                "Community resource pack",
                cancellationToken => InstallProjectAsync(result, cancellationToken),
                false));
    }

    [RelayCommand]
    private void OpenInstalledResourcePackDetails(InstalledResourcePackViewModel? pack)
    {
        if (pack is null)
        {
            return;
        }

        // Passes the current instance, which can be null when none is selected.
        _navigationService.NavigateTo<ModLibraryItemDetailsViewModel>(
            ModLibraryDetailsRequest.FromInstalledResourcePack(pack, _selectedInstance));
    }

    private bool CanInstallResult(ModSearchResultViewModel? result)
    {
        return CanSearch && result?.CanInstall == true;
    }

    private async Task InstallProjectAsync(ModSearchResultViewModel result, CancellationToken cancellationToken)
    {
        if (_selectedInstance is null)
        {
            return;
        }

        // Already installed hits skip the service call and only update the status text.
        if (result.IsInstalled)
        {
            StatusMessage = $"{result.Title} is already installed for this instance.";
            NotifyCommandStateChanged();
            return;
        }

        // BeginInstall is paired with EndInstall in the finally block, so the row leaves its
        // installing state on success, cancel or failure.
        result.BeginInstall();
        var operation = BeginOperation(cancellationToken);
        IsBusy = true;
        IsInstallProgressVisible = true;
        ProgressPercent = 0;
        ProgressMessage = "Preparing resource pack install...";
        try
        {
            var progress = new Progress<InstallProgress>(ReportProgress);
            // CurseForge hits install by project id and title; every other source installs from
            // Modrinth by slug.
            var installResult = result.Source == CommunityProjectSource.CurseForge
                ? await _resourcePackInstallationService
                    .InstallFromCurseForgeAsync(_selectedInstance, result.ProjectId, result.Title, progress, operation.Token)
                    .ConfigureAwait(true)
                : await _resourcePackInstallationService
                    .InstallFromModrinthAsync(_selectedInstance, result.Slug, progress, operation.Token)
                    .ConfigureAwait(true);
            // The sets are filled right away so this result shows as installed even if the refresh
            // below fails. The refresh is not canceled with the install, which is done by now.
            _installedProjectIds.Add(result.ProjectId);
            _installedNames.Add(NormalizeContentName(result.Title));
            _installedNames.Add(NormalizeContentName(installResult.ResourcePack.Name));
            _installedNames.Add(NormalizeContentName(installResult.ResourcePack.FileName));
            result.SetInstalled(true);
            StatusMessage = $"Installed resource pack {installResult.ResourcePack.FileName} from {result.SourceLabel}.";
            ProgressPercent = 100;
            ProgressMessage = StatusMessage;
            await RefreshInstalledResourcePacksAsync(CancellationToken.None).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "Resource pack install canceled.";
            ProgressMessage = StatusMessage;
            // The error is also stored on the row, so the list shows which hit failed.
            result.SetInstallError(StatusMessage);
        }
        catch (Exception exception)
        {
            StatusMessage = "Resource pack install failed: " + exception.Message;
            ProgressMessage = StatusMessage;
            result.SetInstallError(StatusMessage);
        }
        finally
        {
            EndOperation(operation);
            result.EndInstall();
            // The progress bar is hidden once the install ends, whatever the outcome.
            IsInstallProgressVisible = false;
            IsBusy = false;
            NotifyCommandStateChanged();
        }
    }

    /// <summary>
    /// Shared wrapper for the update commands. Unlike the install, its refresh uses the operation
    /// token, so a cancel during the refresh is reported as canceled even though the update itself
    /// finished.
    /// </summary>
    private async Task RunResourcePackActionAsync(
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
            await action(progress, operation.Token).ConfigureAwait(true);
            ProgressPercent = 100;
            ProgressMessage = StatusMessage;
            await RefreshInstalledResourcePacksAsync(operation.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            StatusMessage = canceledMessage;
            ProgressMessage = StatusMessage;
        }
        catch (Exception exception)
        {
            StatusMessage = failurePrefix + ": " + exception.Message;
            ProgressMessage = StatusMessage;
        }
        finally
        {
            EndOperation(operation);
            IsBusy = false;
            NotifyCommandStateChanged();
        }
    }

    private async Task RefreshInstalledResourcePacksAsync(CancellationToken cancellationToken)
    {
        // Rows are rebuilt from new view models, so the selection is carried over by file name.
        var previousSelectedFileName = SelectedInstalledResourcePack?.FileName;
        // The lookup sets are cleared and rebuilt from disk, so packs removed outside the launcher
        // stop marking search results as installed. They are cleared only once the list is read,
        // so a canceled or failed read keeps what an install just added.
        _allInstalledResourcePacks.Clear();
        InstalledResourcePacks.Clear();
        // With no instance, every cache is emptied and all search hits are marked as not
        // installed.
        if (_selectedInstance is null)
        {
            SelectedInstalledResourcePack = null;
            _installedNames.Clear();
            _installedProjectIds.Clear();
            _availableUpdates.Clear();
            MarkInstalledResults();
            OnPropertyChanged(nameof(EmptyInstalledTitle));
            OnPropertyChanged(nameof(InstalledResourcePackSearchSummary));
            return;
        }

        var installedResourcePacks = await _resourcePackInstallationService
            .GetInstalledResourcePacksAsync(_selectedInstance, cancellationToken)
            .ConfigureAwait(true);
        _installedNames.Clear();
        _installedProjectIds.Clear();
        // File names compare case-insensitively, matching the keys of the update map.
        var currentFileNames = installedResourcePacks
            .Select(pack => pack.FileName)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The stale keys are copied to a list first, so the dictionary is not changed while its
        // keys are being enumerated.
        foreach (var staleFileName in _availableUpdates.Keys.Where(fileName => !currentFileNames.Contains(fileName)).ToList())
        {
            _availableUpdates.Remove(staleFileName);
        }

        foreach (var pack in installedResourcePacks)
        {
            _availableUpdates.TryGetValue(pack.FileName, out var update);
            // A cached update is dropped when its current version id no longer equals the
            // installed Modrinth version id, for example after the pack changed since the check.
            if (update is not null
                && !string.Equals(update.CurrentVersionId, pack.ModrinthVersionId, StringComparison.OrdinalIgnoreCase))
            {
                _availableUpdates.Remove(pack.FileName);
                update = null;
            }

            _allInstalledResourcePacks.Add(InstalledResourcePackViewModel.From(pack, update));
            _installedNames.Add(NormalizeContentName(pack.Name));
            _installedNames.Add(NormalizeContentName(pack.FileName));
            // Empty ids are skipped, so a pack with no source id does not add a blank entry that
            // could match hits.
            if (!string.IsNullOrWhiteSpace(pack.ModrinthProjectId))
            {
                _installedProjectIds.Add(pack.ModrinthProjectId);
            }

            if (!string.IsNullOrWhiteSpace(pack.CurseForgeProjectId))
            {
                _installedProjectIds.Add(pack.CurseForgeProjectId);
            }
        }

        MarkInstalledResults();
        // The filter rebuilds the visible list and restores the remembered selection when that
        // pack is still shown.
        ApplyInstalledResourcePackFilter(previousSelectedFileName);
    }

    private void ApplyInstalledResourcePackFilter(string? preferredSelectedFileName = null)
    {
        // An explicit file name wins; otherwise the current selection is kept.
        var selectedFileName = preferredSelectedFileName ?? SelectedInstalledResourcePack?.FileName;
        InstalledResourcePacks.Clear();
        foreach (var pack in _allInstalledResourcePacks.Where(MatchesInstalledResourcePackSearch))
        {
            InstalledResourcePacks.Add(pack);
        }

        // Falls back to the first visible row, or null when the filter hides every pack. A null
        // file name never equals a row's name.
        SelectedInstalledResourcePack = InstalledResourcePacks
            .FirstOrDefault(pack => pack.FileName.Equals(selectedFileName, StringComparison.OrdinalIgnoreCase))
            ?? InstalledResourcePacks.FirstOrDefault();
        OnPropertyChanged(nameof(EmptyInstalledTitle));
        OnPropertyChanged(nameof(InstalledResourcePackSearchSummary));
        NotifyCommandStateChanged();
    }

    private bool MatchesInstalledResourcePackSearch(InstalledResourcePackViewModel pack)
    {
        // Every space-separated token must appear in at least one field. For example, "32x dark"
        // shows only packs that contain both words somewhere.
        var query = InstalledResourcePackSearchQuery.Trim();
        if (query.Length == 0)
        {
            return true;
        }

        var tokens = query.Split(
            ' ',
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return tokens.All(token => InstalledResourcePackContainsToken(pack, token));
    }

    /// <summary>
    /// Matching is case-insensitive substring search across display, file, source, status and id
    /// fields, so a token can match part of a path or an id.
    /// </summary>
    private static bool InstalledResourcePackContainsToken(InstalledResourcePackViewModel pack, string token)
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
               || ContainsToken(pack.CurseForgeProjectId, token)
               || ContainsToken(pack.CurseForgeFileId, token)
               || ContainsToken(pack.LatestVersionNumber, token);
    }

    /// <summary>
    /// Each hit is set both ways, so hits for packs removed from disk go back to not installed. A
    /// title "Faithful" matches an installed file "Faithful.zip" through normalization.
    /// </summary>
    private void MarkInstalledResults()
    {
        foreach (var result in Results)
        {
            result.SetInstalled(
                _installedProjectIds.Contains(result.ProjectId)
                || _installedNames.Contains(NormalizeContentName(result.Title)));
        }

        NotifyCommandStateChanged();
    }

    /// <summary>
    /// Sets the instance name and status text, then refreshes the hint and command gates that
    /// depend on the instance.
    /// </summary>
    private void ApplySelectedInstanceState()
    {
        if (_selectedInstance is null)
        {
            SelectedInstanceName = "No instance selected";
            StatusMessage = "Select an instance before installing resource packs.";
        }
        else
        {
            SelectedInstanceName = _selectedInstance.Name;
            StatusMessage = $"{_allInstalledResourcePacks.Count} resource pack(s) installed for {_selectedInstance.Name}.";
        }

        OnPropertyChanged(nameof(SearchHint));
        NotifyCommandStateChanged();
    }

    /// <summary>
    /// Treats the reported step as in progress: with 2 of 5 done, completed is 3 and the bar shows
    /// 60%. With TotalSteps 0, the total becomes 1 and the bar shows 100%.
    /// </summary>
    private void ReportProgress(InstallProgress progress)
    {
        var total = Math.Max(progress.TotalSteps, 1);
        var completed = Math.Min(progress.CompletedSteps + 1, total);
        ProgressPercent = Math.Clamp(completed * 100.0 / total, 0, 100);
        ProgressMessage = progress.FileName is null
            ? $"{progress.Stage} ({completed}/{total})"
            : $"{progress.Stage}: {progress.FileName} ({completed}/{total})";
    }

    /// <summary>
    /// Disposes the previous source and links a new one to the caller's token, so either Cancel or
    /// the caller can stop the operation.
    /// </summary>
    private CancellationTokenSource BeginOperation(CancellationToken cancellationToken)
    {
        _activeOperationCancellation?.Dispose();
        _activeOperationCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        return _activeOperationCancellation;
    }

    private void EndOperation(CancellationTokenSource operation)
    {
        // Clears the field only if it still holds this operation's source, so a newer operation
        // keeps its own. This source is disposed either way.
        if (ReferenceEquals(_activeOperationCancellation, operation))
        {
            _activeOperationCancellation = null;
        }

        operation.Dispose();
    }

    /// <summary>
    /// The CanX properties are computed, so both the commands and the bound properties must be told
    /// to re-read them after any state change.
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

    private static string NormalizeContentName(string value)
    {
        // The ".zip" extension is stripped so "Pack.zip" and "Pack" compare equal, while a dot in a
        // title such as "Pack 1.2" stays. If nothing is left, such as for ".zip", the raw value is
        // kept instead. The sets compare case-insensitively.
        var name = value.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) ? value[..^".zip".Length] : value;
        return (string.IsNullOrWhiteSpace(name) ? value : name).Trim();
    }

    /// <summary>
    /// Null or blank fields never match a token.
    /// </summary>
    private static bool ContainsToken(string? value, string token)
    {
        return !string.IsNullOrWhiteSpace(value)
               && value.Contains(token, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Both install commands depend on the selected hit's state.
    /// </summary>
    partial void OnSelectedResultChanged(ModSearchResultViewModel? value)
    {
        InstallSelectedCommand.NotifyCanExecuteChanged();
        InstallResultCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Only the update-selected gate depends on the installed selection.
    /// </summary>
    partial void OnSelectedInstalledResourcePackChanged(InstalledResourcePackViewModel? value)
    {
        UpdateSelectedCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanUpdateSelected));
    }

    /// <summary>
    /// A filter change starts a fresh search when an instance is selected and nothing is running.
    /// The task is discarded, and SearchPageAsync reports its own errors. While busy, the new value
    /// only applies to the next search.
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
    /// Behaves like the sort handler: a new category restarts the search from the first page when
    /// idle.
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
    /// Setting the total to the shown count disables load-more, so a new query cannot fetch a next
    /// page at an offset taken from the old results.
    /// </summary>
    partial void OnSearchQueryChanged(string value)
    {
        _resultTotalHits = Results.Count;
        SearchCommand.NotifyCanExecuteChanged();
        LoadMoreResultsCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanLoadMoreResults));
    }

    /// <summary>
    /// Re-filters the installed list on every keystroke and keeps the selected pack when it still
    /// matches.
    /// </summary>
    partial void OnInstalledResourcePackSearchQueryChanged(string value)
    {
        ApplyInstalledResourcePackFilter(SelectedInstalledResourcePack?.FileName);
    }

    /// <summary>
    /// Every command gate includes the busy state, so a change in busy state re-evaluates all of
    /// them.
    /// </summary>
    partial void OnIsBusyChanged(bool value)
    {
        NotifyCommandStateChanged();
    }
}
