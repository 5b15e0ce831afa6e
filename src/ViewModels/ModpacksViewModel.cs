/*
 * Backs the modpacks page: it lists the modpacks imported into the selected instance, searches
 * Modrinth and CurseForge for community modpacks, and installs, imports, exports, rolls back,
 * updates, pins and edits them, as well as resuming or deleting unfinished installs. Long actions
 * set IsBusy, run inside ILauncherTaskService.RunAsync with a progress reporter that feeds both
 * this page and the launcher task, and then call RefreshAsync. RefreshAsync reloads the pending
 * installs, the imported list and the project-ID and name sets that mark search results as
 * installed. Every enable flag derives from IsBusy, IsSearching and the task service's
 * IsOperationRunning, so a change to any of them re-raises CanExecute on the commands and change
 * events on the Can properties. EnsureInitializedAsync caches the first load, and callers await it
 * before the page is used.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using NovaLauncher.App.Services;
using NovaLauncher.Application.Interfaces;
using NovaLauncher.Application.Models;
using NovaLauncher.Domain.Enums;

namespace NovaLauncher.App.ViewModels;

public sealed partial class ModpacksViewModel : PageViewModelBase
{
    /// <summary>
    /// Number of hits requested per search call. It is also how far LoadMoreResults advances the
    /// offset on each call, since the next offset is the current Results.Count.
    /// </summary>
    private const int ResultsPageSize = 20;

    /// <summary>
    /// The selected instance is read from this service on every refresh and every import or export.
    /// It is never cached, so a selection changed elsewhere is picked up on the next action.
    /// </summary>
    private readonly IInstanceWorkflowService _instanceWorkflowService;
    private readonly ICommunityProjectSearchService _communitySearchService;
    private readonly IModpackService _modpackService;
    private readonly ICommunityModpackInstallationService _communityModpackInstallationService;
    private readonly INavigationService _navigationService;
    private readonly ILauncherTaskService _launcherTasks;
    private readonly ILauncherNotificationService _notificationService;
    /// <summary>
    /// Project IDs from both sources are stored in one case-insensitive set, so a Modrinth ID and a
    /// CurseForge ID share it. MarkInstalledResults matches a search result against this set or
    /// against _installedNames.
    /// </summary>
    private readonly HashSet<string> _installedProjectIds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds the trimmed, extension-stripped names produced by NormalizeContentName, compared
    /// without regard to case. A search result whose title normalizes to the same text counts as
    /// installed even when its project ID differs.
    /// </summary>
    private readonly HashSet<string> _installedNames = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds every imported modpack of the selected instance. Modpacks is the subset that passes
    /// the imported-modpack text filter, and ApplyImportedModpackFilter rebuilds Modpacks from this
    /// list.
    /// </summary>
    private readonly List<ModpackSummaryViewModel> _allModpacks = [];
    /// <summary>
    /// Linked token source of the running search, or null when no search is running.
    /// CancelOperation cancels it. BeginOperation and EndOperation own its disposal.
    /// </summary>
    private CancellationTokenSource? _activeOperationCancellation;
    /// <summary>
    /// Total hit count reported by the last search. Comparing it with Results.Count decides whether
    /// another page can be loaded.
    /// </summary>
    private int _resultTotalHits;
    /// <summary>
    /// While true, changes to the sort or category selection do not start a search. The constructor
    /// uses it to set the defaults quietly.
    /// </summary>
    private bool _suppressFilterSearch;
    /// <summary>
    /// The cached first-load task handed back by EnsureInitializedAsync. It is cleared once it
    /// faults or is canceled, so a later call starts a fresh load.
    /// </summary>
    private Task? _initializationTask;
    /// <summary>
    /// Set just before the first RefreshAsync starts and read by RefreshAsync before its first
    /// await. This lets only that call rethrow its failure.
    /// </summary>
    private bool _isInitializing;

    /// <summary>
    /// Raised after a community install or a resumed install finishes and the page has reloaded.
    /// Handlers return a task and are awaited one after another.
    /// </summary>
    public event CommunityModpackInstalledEventHandler? CommunityModpackInstalled;

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private bool isSearching;

    [ObservableProperty]
    private ModpackSummaryViewModel? selectedModpack;

    [ObservableProperty]
    private ModSearchResultViewModel? selectedResult;

    [ObservableProperty]
    private ModpackVersionOption? selectedVersion;

    [ObservableProperty]
    private ModFilterOption? selectedSortOption;

    [ObservableProperty]
    private ModFilterOption? selectedCategoryOption;

    /// <summary>
    /// Shows the name of the instance the actions apply to. RefreshAsync overwrites it, or puts the
    /// placeholder back when no instance is selected.
    /// </summary>
    [ObservableProperty]
    private string selectedInstanceName = Localize("No profile selected", "Chưa chọn hồ sơ");

    [ObservableProperty]
    private string searchQuery = string.Empty;

    [ObservableProperty]
    private string importedModpackSearchQuery = string.Empty;

    [ObservableProperty]
    private string importPath = string.Empty;

    [ObservableProperty]
    private string exportPath = string.Empty;

    [ObservableProperty]
    private string editName = string.Empty;

    [ObservableProperty]
    private string editVersion = string.Empty;

    [ObservableProperty]
    private string editSummary = string.Empty;

    [ObservableProperty]
    private string statusMessage = Localize("Select a profile in Library before importing or exporting modpacks.", "Hãy chọn hồ sơ trong Thư viện trước khi nhập hoặc xuất modpack.");

    [ObservableProperty]
    private string progressMessage = Localize("Idle", "Đang chờ");

    [ObservableProperty]
    private double progressPercent;

    [ObservableProperty]
    private bool isInstallProgressVisible;

    [ObservableProperty]
    private string versionStatus = Localize("Select a sourced modpack to check versions.", "Chọn modpack có nguồn trực tuyến để kiểm tra phiên bản.");

    public ObservableCollection<ModpackSummaryViewModel> Modpacks { get; } = [];

    public ObservableCollection<ModSearchResultViewModel> Results { get; } = [];

    public ObservableCollection<ModpackVersionOption> AvailableVersions { get; } = [];

    public ObservableCollection<PendingModpackInstall> PendingInstalls { get; } = [];

    /// <summary>
    /// The second value of each option is passed as the sort key of the search request. The first
    /// option is the default set in the constructor and matches the fallback key used when no
    /// option is selected.
    /// </summary>
    public IReadOnlyList<ModFilterOption> SortOptions { get; } =
    [
        new("Top", "downloads"),
        new("Updated", "updated"),
        new("Newest", "newest"),
        new("Relevance", "relevance")
    ];

    /// <summary>
    /// The All entry carries a null value, and SearchPageAsync passes that null as the category, so
    /// no category filter is applied.
    /// </summary>
    public IReadOnlyList<ModFilterOption> CategoryOptions { get; } =
    [
        new("All", null),
        new("Adventure", "adventure"),
        new("Kitchen Sink", "kitchen-sink"),
        new("Magic", "magic"),
        new("Quests", "quests"),
        new("Technology", "technology"),
        new("Optimization", "optimization"),
        new("Multiplayer", "multiplayer")
    ];

    /// <summary>
    /// Returns the same task to every caller until that task is canceled or faulted. After that,
    /// the next call starts a new RefreshAsync, so a failed first load is retried rather than
    /// cached.
    /// </summary>
    public Task EnsureInitializedAsync(CancellationToken cancellationToken = default)
    {
        if (_initializationTask is { IsCanceled: true } or { IsFaulted: true })
        {
            _initializationTask = null;
        }

        // This flag must be set before the next line runs. RefreshAsync reads it synchronously
        // before its first await, so only a newly started first load sees true and rethrows on
        // failure.
        _isInitializing = _initializationTask is null;
        // When a task is already cached, it is returned as is, including one that has completed
        // successfully, and no reload happens.
        return _initializationTask ??= RefreshAsync(cancellationToken);
    }

    public ModpacksViewModel(
        IInstanceWorkflowService instanceWorkflowService,
        ICommunityProjectSearchService communitySearchService,
        IModpackService modpackService,
        ICommunityModpackInstallationService communityModpackInstallationService,
        INavigationService navigationService,
        ILauncherTaskService launcherTasks,
        ILauncherNotificationService notificationService)
        : base("Modpacks", "Import, export, and roll back Modrinth and CurseForge modpacks for the selected instance.")
    {
        // Subscribing here lets changes to the shared IsOperationRunning flag re-evaluate every
        // command, because IsOperationInProgress depends on it.
        _instanceWorkflowService = instanceWorkflowService;
        _communitySearchService = communitySearchService;
        _modpackService = modpackService;
        _communityModpackInstallationService = communityModpackInstallationService;
        _navigationService = navigationService;
        _launcherTasks = launcherTasks;
        _notificationService = notificationService;
        _launcherTasks.PropertyChanged += OnLauncherTaskPropertyChanged;
        // Setting the two selections below would otherwise trigger OnSelectedSortOptionChanged and
        // OnSelectedCategoryOptionChanged, each of which starts a search.
        _suppressFilterSearch = true;
        SelectedSortOption = SortOptions[0];
        SelectedCategoryOption = CategoryOptions[0];
        _suppressFilterSearch = false;
    }

    /// <summary>
    /// Chooses among three cases. With no imports at all it shows the empty title. With a query
    /// that filters everything out it shows the no-match title. Otherwise it shows the list title.
    /// </summary>
    public string EmptyStateTitle => _allModpacks.Count == 0
        ? Localize("No modpacks imported", "Chưa nhập modpack")
        : HasImportedModpackSearchQuery && Modpacks.Count == 0
            ? Localize("No matching modpacks", "Không có modpack phù hợp")
            : Localize("Imported modpacks", "Modpack đã nhập");

    /// <summary>
    /// Follows the same three cases as EmptyStateTitle. The no-match message quotes the trimmed
    /// query.
    /// </summary>
    public string EmptyStateMessage => _allModpacks.Count == 0
        ? Localize(
            "Enter an .mrpack or CurseForge .zip path and import it into the selected profile.",
            "Chọn tệp .mrpack hoặc .zip CurseForge để nhập vào hồ sơ đã chọn.")
        : HasImportedModpackSearchQuery && Modpacks.Count == 0
            ? Localize(
                $"No imported modpack matches \"{ImportedModpackSearchQuery.Trim()}\".",
                $"Không có modpack đã nhập khớp \"{ImportedModpackSearchQuery.Trim()}\".")
            : Localize(
                "Select a modpack to roll back its imported files.",
                "Chọn modpack để hoàn tác các tệp đã nhập.");

    /// <summary>
    /// For example, with 12 imported modpacks and a query matching 3, it reads "Showing 3 of 12
    /// imported modpack(s)." With no query it shows only the total.
    /// </summary>
    public string ImportedModpackSearchSummary => _allModpacks.Count == 0
        ? Localize(
            "No imported modpacks in the selected profile.",
            "Hồ sơ đã chọn chưa có modpack được nhập.")
        : HasImportedModpackSearchQuery
            ? string.Format(
                CultureInfo.CurrentCulture,
                Localize("Showing {0:N0} of {1:N0} imported modpack(s).", "Hiển thị {0:N0}/{1:N0} modpack đã nhập."),
                Modpacks.Count,
                _allModpacks.Count)
            : string.Format(
                CultureInfo.CurrentCulture,
                Localize("{0:N0} imported modpack(s).", "{0:N0} modpack đã nhập."),
                _allModpacks.Count);

    /// <summary>
    /// Combines this page's own busy flag with the task service's running flag. Actions stay
    /// blocked while the service reports a running operation, even when IsBusy is false.
    /// </summary>
    private bool IsOperationInProgress => IsBusy || _launcherTasks.IsOperationRunning;

    public bool CanImport => !IsOperationInProgress && !string.IsNullOrWhiteSpace(ImportPath);

    public bool CanSearch => !IsSearching;

    /// <summary>
    /// For example, with 40 results loaded and 45 total hits, this is true. Once a further page
    /// raises Results.Count to 45, it turns false.
    /// </summary>
    public bool CanLoadMoreResults => CanSearch && Results.Count < _resultTotalHits;

    public bool CanInstallSelected => !IsOperationInProgress && SelectedResult?.CanInstall == true;

    public bool CanExport => !IsOperationInProgress && !string.IsNullOrWhiteSpace(ExportPath);

    public bool CanRollback => !IsOperationInProgress && SelectedModpack is not null;

    public bool CanSaveMetadata => !IsOperationInProgress && SelectedModpack is not null && !string.IsNullOrWhiteSpace(EditName);

    public bool CanCheckVersions => !IsOperationInProgress && SelectedModpack?.HasUpdateSource == true;

    /// <summary>
    /// Requires a selected modpack that is not pinned. It is false when no modpack is selected,
    /// because the null-conditional yields null, not false. It also requires a selected version
    /// other than the current one.
    /// </summary>
    public bool CanApplyVersion => !IsOperationInProgress && SelectedModpack?.IsVersionPinned == false && SelectedVersion is { IsCurrent: false };

    public bool CanToggleVersionPin => !IsOperationInProgress && SelectedModpack?.HasUpdateSource == true;

    public string VersionPinActionText => SelectedModpack?.IsVersionPinned == true
        ? Localize("Unpin version", "Bỏ ghim phiên bản")
        : Localize("Pin version", "Ghim phiên bản");

    public bool CanBrowseFiles => !IsOperationInProgress;

    public bool CanCancelOperation => IsOperationInProgress || IsSearching;

    private bool HasImportedModpackSearchQuery => !string.IsNullOrWhiteSpace(ImportedModpackSearchQuery);

    /// <summary>
    /// Runs in two ways: as the first load through EnsureInitializedAsync, and again after each
    /// action. The command's token is passed through to every service call.
    /// </summary>
    [RelayCommand]
    private async Task RefreshAsync(CancellationToken cancellationToken)
    {
        // Only the first load passes its failure on, so that EnsureInitializedAsync retries it;
        // the refreshes after an action report failure in the status alone.
        var isInitialization = _isInitializing;
        _isInitializing = false;
        // Records whether a caller had already set IsBusy. That lets the finally block leave the
        // flag alone, as the comment there notes.
        var wasBusy = IsBusy;
        IsBusy = true;

        try
        {
            // Pending installs are read first and do not depend on the selected instance. A
            // failure here skips the rest of the reload and lands in the catch below.
            await RefreshPendingInstallsAsync(cancellationToken).ConfigureAwait(true);
            var instance = await _instanceWorkflowService.GetSelectedAsync(cancellationToken).ConfigureAwait(true);
            // The selected ID is captured before the lists are cleared, so the same modpack can be
            // reselected after reloading.
            var previousSelectedId = SelectedModpack?.Id;
            _allModpacks.Clear();
            Modpacks.Clear();
            // The installed sets are rebuilt from scratch on each refresh, so they reflect only
            // the currently selected instance's imports.
            _installedProjectIds.Clear();
            _installedNames.Clear();

            if (instance is null)
            {
                SelectedInstanceName = Localize("No profile selected", "Chưa chọn hồ sơ");
                StatusMessage = Localize("Select a profile in Library before using modpack actions.", "Hãy chọn hồ sơ trong Thư viện trước khi thao tác modpack.");
                // With no instance selected, the cleared sets un-mark every search result, and the
                // empty filter leaves no selected modpack.
                MarkInstalledResults();
                ApplyImportedModpackFilter();
                return;
            }

            SelectedInstanceName = instance.Name;

            // The default export path is filled in only when the field is empty, so a path the
            // user chose survives later refreshes. For example, a game directory "games/Alpha" and
            // name "Alpha" give "games/Alpha/Alpha.mrpack".
            if (string.IsNullOrWhiteSpace(ExportPath))
            {
                ExportPath = Path.Combine(instance.GameDirectory, instance.Name + ".mrpack");
            }

            var records = await _modpackService.GetImportedModpacksAsync(instance.Id, cancellationToken).ConfigureAwait(true);
            foreach (var modpack in records)
            {
                // Each record becomes a summary view model. The source project IDs, version IDs
                // and the pin flag are copied so the version and pin commands can use them.
                _allModpacks.Add(new ModpackSummaryViewModel(modpack.Id, modpack.Name, modpack.Version, modpack.Summary, modpack.SourceFilePath, modpack.ModrinthProjectId, modpack.CurseForgeProjectId, modpack.SourceVersionId, modpack.PreviousSourceVersionId, modpack.IsVersionPinned, modpack.LastUpdatedAt, modpack.CreatedAt));
                if (!string.IsNullOrWhiteSpace(modpack.ModrinthProjectId))
                {
                    _installedProjectIds.Add(modpack.ModrinthProjectId);
                }

                if (!string.IsNullOrWhiteSpace(modpack.CurseForgeProjectId))
                {
                    _installedProjectIds.Add(modpack.CurseForgeProjectId);
                }

                // Names are normalized the same way as search result titles in
                // MarkInstalledResults, so the two compare equal.
                _installedNames.Add(NormalizeContentName(modpack.Name));
            }

            MarkInstalledResults();
            // Passes the earlier selection explicitly because SelectedModpack was not cleared, but
            // its instance may have been replaced by the reload.
            ApplyImportedModpackFilter(previousSelectedId);
            StatusMessage = _allModpacks.Count == 0
                ? Localize($"No modpacks imported for {instance.Name}.", $"Chưa có modpack được nhập cho {instance.Name}.")
                : Localize($"{_allModpacks.Count} modpack(s) loaded for {instance.Name}.", $"Đã tải {_allModpacks.Count} modpack cho {instance.Name}.");
        }
        catch (Exception exception)
        {
            // On later refreshes, the error appears only in the status line and the method
            // completes normally.
            StatusMessage = Localize("Could not refresh modpacks: " + exception.Message, "Không thể làm mới modpack: " + exception.Message);
            if (isInitialization)
            {
                throw;
            }
        }
        finally
        {
            // A refresh made inside another operation leaves the busy flag to that operation.
            if (!wasBusy)
            {
                IsBusy = false;
            }
        }
    }

    /// <summary>
    /// Starts a new search from offset zero and replaces the current results.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSearch))]
    private async Task SearchAsync(CancellationToken cancellationToken)
    {
        await SearchPageAsync(reset: true, cancellationToken).ConfigureAwait(true);
    }

    /// <summary>
    /// Appends the next page. Its CanExecute keeps it disabled once every hit is loaded or while a
    /// search is running.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanLoadMoreResults))]
    private async Task LoadMoreResultsAsync(CancellationToken cancellationToken)
    {
        await SearchPageAsync(reset: false, cancellationToken).ConfigureAwait(true);
    }

    private async Task SearchPageAsync(bool reset, CancellationToken cancellationToken)
    {
        // Each search gets its own linked token source, so CancelOperation can stop it without
        // canceling the command's own token.
        var operation = BeginOperation(cancellationToken);
        IsSearching = true;
        // Offset zero restarts the list. Otherwise the offset is the number already shown, so 20
        // loaded results request hits 20 to 39.
        var offset = reset ? 0 : Results.Count;

        try
        {
            // Game version and loader are passed as null, so the search is not narrowed by them.
            // Without a selected sort option, it falls back to downloads.
            var searchResult = await _communitySearchService.SearchAsync(
                new CommunityProjectSearchRequest(
                    SearchQuery.Trim(),
                    ModProjectType.Modpack,
                    null,
                    null,
                    SelectedSortOption?.Value ?? "downloads",
                    SelectedCategoryOption?.Value,
                    offset,
                    ResultsPageSize),
                operation.Token).ConfigureAwait(true);

            // Results are cleared only after the search returns, so a failed or canceled search
            // leaves the previous list in place.
            if (reset)
            {
                Results.Clear();
            }

            // The total is replaced on every page, so a total that changes between pages is picked
            // up at once.
            _resultTotalHits = searchResult.TotalHits;
            foreach (var hit in searchResult.Hits)
            {
                Results.Add(ModSearchResultViewModel.From(hit));
            }

            MarkInstalledResults();
            // A new search selects its first hit. Loading more keeps the current selection unless
            // nothing was selected.
            if (reset || SelectedResult is null)
            {
                SelectedResult = Results.FirstOrDefault();
            }

            var loaded = Results.Count;
            // Any warning from the search service is added to the end of whichever status message
            // is chosen below.
            var warning = string.IsNullOrWhiteSpace(searchResult.WarningMessage) ? string.Empty : " " + searchResult.WarningMessage;
            StatusMessage = _resultTotalHits == 0
                ? "No community modpacks found." + warning
                : string.IsNullOrWhiteSpace(SearchQuery)
                    ? $"Showing {loaded:N0} of {_resultTotalHits:N0} top community modpack(s).{warning}"
                    : $"Showing {loaded:N0} of {_resultTotalHits:N0} matching community modpack(s).{warning}";
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "Community modpack search canceled.";
        }
        catch (Exception exception)
        {
            StatusMessage = "Community modpack search failed: " + exception.Message;
        }
        finally
        {
            // The token source is released and IsSearching is reset on every path, which
            // re-enables Search and LoadMoreResults.
            EndOperation(operation);
            IsSearching = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanInstallSelected))]
    private Task InstallSelectedAsync(CancellationToken cancellationToken)
    {
        // Installs the current search selection. With nothing selected, it does nothing.
        return SelectedResult is null
            ? Task.CompletedTask
            : InstallCommunityModpackAsync(SelectedResult, cancellationToken);
    }

    [RelayCommand(CanExecute = nameof(CanInstallResult))]
    private async Task InstallResultAsync(ModSearchResultViewModel? result, CancellationToken cancellationToken)
    {
        if (result is null)
        {
            return;
        }

        SelectedResult = result;
        await InstallCommunityModpackAsync(result, cancellationToken).ConfigureAwait(true);
    }

    /// <summary>
    /// CanExecute for InstallResult. It is re-evaluated whenever the busy state, the selection or
    /// the installed marks change.
    /// </summary>
    private bool CanInstallResult(ModSearchResultViewModel? result)
    {
        return !IsOperationInProgress && result?.CanInstall == true;
    }

    private async Task InstallCommunityModpackAsync(ModSearchResultViewModel result, CancellationToken cancellationToken)
    {
        // Checked again here because the details page calls this method directly through its
        // delegate, without going through CanExecute.
        if (result.IsInstalled)
        {
            StatusMessage = result.Title + " is already installed.";
            return;
        }

        // BeginInstall and EndInstall in the finally block bracket the row's install state,
        // whatever the outcome.
        result.BeginInstall();
        IsBusy = true;
        IsInstallProgressVisible = true;
        ProgressPercent = 0;
        ProgressMessage = "Installing " + result.Title + "...";

        try
        {
            // Filled in inside the task delegate. The ! below relies on RunAsync having run that
            // delegate to completion when it returns without throwing.
            var installResult = default(CommunityModpackInstallResult);
            await _launcherTasks.RunAsync(result.Title, async (launcherProgress, operationToken) =>
            {
                IProgress<InstallProgress> progress = CreateMirroredProgress(launcherProgress);
                // CurseForge installs are keyed by project ID and title. Modrinth installs use the
                // slug.
                installResult = result.Source == CommunityProjectSource.CurseForge
                    ? await _communityModpackInstallationService.InstallFromCurseForgeAsync(result.ProjectId, result.Title, progress, operationToken).ConfigureAwait(true)
                    : await _communityModpackInstallationService.InstallFromModrinthAsync(result.Slug, progress, operationToken).ConfigureAwait(true);
            }, cancellationToken).ConfigureAwait(true);
            // The row is marked installed at once. The RefreshAsync call below then rebuilds the
            // sets from the selected instance.
            _installedProjectIds.Add(result.ProjectId);
            _installedNames.Add(NormalizeContentName(result.Title));
            result.SetInstalled(true);
            StatusMessage = $"Installed {result.Title} from {result.SourceLabel}. Created and selected {installResult!.InstanceName} ({installResult.MinecraftVersion} - {installResult.LoaderDisplay}).";
            ProgressPercent = 100;
            ProgressMessage = StatusMessage;
            _notificationService.ShowModpackInstallSuccess(result.Title, installResult.InstanceName);
            // The reload uses no token, so canceling the original command cannot stop the page
            // from catching up with the new instance.
            await RefreshAsync(CancellationToken.None).ConfigureAwait(true);

            // The install has already succeeded at this point. A failing subscriber therefore only
            // adds a note to the status and does not reach the failure branch below.
            try
            {
                await NotifyCommunityModpackInstalledAsync(installResult.InstanceId).ConfigureAwait(true);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                StatusMessage += " The modpack is installed, but the library refresh failed: " + exception.Message;
                ProgressMessage = StatusMessage;
            }
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "Community modpack install canceled.";
            ProgressMessage = StatusMessage;
            // The row keeps the cancel message as its error, and the pending list is reloaded in
            // the finally block.
            result.SetInstallError(StatusMessage);
        }
        catch (Exception exception)
        {
            StatusMessage = "Community modpack install failed: " + exception.Message;
            ProgressMessage = StatusMessage;
            result.SetInstallError(StatusMessage);
            // The pending list is reloaded before the notification, so the check below can tell
            // whether this install left resumable files behind.
            await RefreshPendingAfterOperationAsync().ConfigureAwait(true);
            // Matches on both source and project ID. A pending Modrinth entry does not count for a
            // CurseForge result that has the same ID.
            var hasPendingInstall = PendingInstalls.Any(item => item.Source == result.Source && item.ProjectId == result.ProjectId);
            _notificationService.ShowModpackInstallFailure(result.Title, exception.Message, hasPendingInstall);
        }
        finally
        {
            // Reloaded on every path, so a successful or canceled install updates the
            // unfinished-installs list as well.
            await RefreshPendingAfterOperationAsync().ConfigureAwait(true);
            result.EndInstall();
            IsInstallProgressVisible = false;
            IsBusy = false;
        }
    }

    /// <summary>
    /// Imports a local archive into the selected instance. Only this action raises a failure
    /// notification, named after the archive file.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanImport))]
    private async Task ImportAsync(CancellationToken cancellationToken)
    {
        await RunModpackActionAsync("Importing modpack", async (progress, operationToken) =>
        {
            // Throws when no instance is selected. RunModpackActionAsync turns that into a failure
            // status.
            var instance = await RequireSelectedInstanceAsync(operationToken).ConfigureAwait(true);
            // The importer is chosen by extension alone. A .zip path goes to the CurseForge
            // importer, and any other path, including one without an extension, goes to the mrpack
            // importer.
            var result = IsCurseForgeArchive(ImportPath)
                ? await _modpackService.ImportCurseForgeZipAsync(ImportPath, instance, progress, operationToken).ConfigureAwait(true)
                : await _modpackService.ImportMrpackAsync(ImportPath, instance, progress, operationToken).ConfigureAwait(true);
            // The status is set inside the delegate. The refresh that follows in
            // RunModpackActionAsync then overwrites it with the loaded count.
            StatusMessage = $"Imported {result.Modpack.Name}: {result.ImportedFiles.Count} override file(s), {result.DownloadedFiles.Count} downloaded file(s).";
        }, cancellationToken, showFailureNotification: true).ConfigureAwait(true);
    }

    [RelayCommand(CanExecute = nameof(CanExport))]
    private async Task ExportAsync(CancellationToken cancellationToken)
    {
        await RunModpackActionAsync("Exporting modpack", async (progress, operationToken) =>
        {
            var instance = await RequireSelectedInstanceAsync(operationToken).ConfigureAwait(true);
            // Exports the selected instance to ExportPath as a Modrinth pack. The service decides
            // which files become overrides and which are indexed.
            var result = await _modpackService.ExportMrpackAsync(instance, ExportPath, progress, operationToken).ConfigureAwait(true);
            StatusMessage = $"Exported {result.FilePath}: {result.OverrideFileCount} override file(s), {result.IndexedFileCount} indexed file(s).";
        }, cancellationToken).ConfigureAwait(true);
    }

    [RelayCommand(CanExecute = nameof(CanRollback))]
    private async Task RollbackAsync(CancellationToken cancellationToken)
    {
        if (SelectedModpack is null)
        {
            return;
        }

        IsBusy = true;
        IsInstallProgressVisible = true;
        // The ID and name are copied before the task starts, so a selection change during the
        // rollback does not alter which modpack is rolled back.
        var modpackId = SelectedModpack.Id;
        var modpackName = SelectedModpack.Name;
        ProgressPercent = 0;
        ProgressMessage = "Rolling back " + modpackName + "...";

        try
        {
            ModpackRollbackResult? result = null;
            await _launcherTasks.RunAsync("Rolling back " + modpackName, async (launcherProgress, operationToken) =>
            {
                var progress = CreateMirroredProgress(launcherProgress);
                // Reports two steps, 0 of 2 before the service call and 1 of 2 after it. The
                // rollback service itself reports no progress.
                progress.Report(new InstallProgress("Rollback", modpackName, 0, 2));
                result = await _modpackService.RollbackImportAsync(modpackId, operationToken).ConfigureAwait(true);
                progress.Report(new InstallProgress("Completed", modpackName, 1, 2));
            }, cancellationToken).ConfigureAwait(true);
            StatusMessage = $"Rolled back modpack {result!.ModpackId}: {result.RestoredFiles.Count} restored, {result.DeletedFiles.Count} deleted.";
            ProgressPercent = 100;
            ProgressMessage = StatusMessage;
            await RefreshAsync(CancellationToken.None).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "Modpack rollback canceled.";
            ProgressMessage = StatusMessage;
        }
        catch (Exception exception)
        {
            // Unlike the cancel branch, this leaves ProgressMessage unchanged. The progress panel
            // is hidden in the finally block anyway.
            StatusMessage = "Could not roll back modpack: " + exception.Message;
        }
        finally
        {
            IsInstallProgressVisible = false;
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanSaveMetadata))]
    private async Task SaveMetadataAsync(CancellationToken cancellationToken)
    {
        if (SelectedModpack is null)
        {
            return;
        }

        IsBusy = true;

        try
        {
            // The inner catch handles every failure, including cancellation, so the outer try
            // exists only to reset IsBusy.
            Domain.Entities.Modpack updated;
            try
            {
                // Sends the edited name, version and summary. CanSaveMetadata requires a non-blank
                // name, but version and summary may be blank.
                updated = await _modpackService.UpdateMetadataAsync(
                        new ModpackMetadataUpdateRequest(SelectedModpack.Id, EditName, EditVersion, EditSummary),
                        cancellationToken)
                    .ConfigureAwait(true);
                StatusMessage = "Updated modpack metadata for " + updated.Name + ".";
                // IsBusy is already true here, so RefreshAsync leaves it set, and the finally
                // block below clears it.
                await RefreshAsync(cancellationToken).ConfigureAwait(true);
                // Reselects by the updated ID. If the active imported-modpack filter no longer
                // matches the new name, this yields null and clears the selection.
                SelectedModpack = Modpacks.FirstOrDefault(modpack => modpack.Id == updated.Id);
            }
            catch (Exception exception)
            {
                StatusMessage = "Could not update modpack metadata: " + exception.Message;
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanCheckVersions))]
    private async Task CheckVersionsAsync(CancellationToken cancellationToken)
    {
        if (SelectedModpack is null)
        {
            return;
        }

        IsBusy = true;
        // Old versions are cleared before the call, so a failed check leaves an empty list and no
        // selection.
        AvailableVersions.Clear();
        SelectedVersion = null;
        VersionStatus = Localize("Checking available versions...", "Đang kiểm tra các phiên bản...");

        try
        {
            var versions = await _communityModpackInstallationService
                .GetAvailableVersionsAsync(SelectedModpack.Id, cancellationToken)
                .ConfigureAwait(true);
            foreach (var version in versions)
            {
                AvailableVersions.Add(version);
            }

            // Preselects the first version that is not current. If every listed version is
            // current, it falls back to the first one, which keeps ApplyVersion disabled.
            SelectedVersion = versions.FirstOrDefault(version => !version.IsCurrent) ?? versions.FirstOrDefault();
            VersionStatus = versions.Count == 0
                ? Localize("No compatible downloadable versions were found.", "Không tìm thấy phiên bản tương thích có thể tải.")
                : Localize($"{versions.Count} version(s) available. Current: {SelectedModpack.Version}.", $"Có {versions.Count} phiên bản. Hiện tại: {SelectedModpack.Version}.");
        }
        catch (Exception exception)
        {
            VersionStatus = Localize("Could not check versions: " + exception.Message, "Không thể kiểm tra phiên bản: " + exception.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanApplyVersion))]
    private async Task ApplyVersionAsync(CancellationToken cancellationToken)
    {
        if (SelectedModpack is null || SelectedVersion is null)
        {
            return;
        }

        IsBusy = true;
        IsInstallProgressVisible = true;
        ProgressPercent = 0;
        // SelectedVersion is read here and again inside the task delegate, so changing it while
        // the update runs can change which version ID is sent.
        VersionStatus = Localize("Updating to " + SelectedVersion.VersionNumber + "...", "Đang cập nhật lên " + SelectedVersion.VersionNumber + "...");

        try
        {
            ModpackVersionApplyResult? result = null;
            await _launcherTasks.RunAsync("Updating " + SelectedModpack.Name, async (launcherProgress, operationToken) =>
            {
                result = await _communityModpackInstallationService
                    .ApplyVersionAsync(SelectedModpack.Id, SelectedVersion.SourceVersionId, CreateMirroredProgress(launcherProgress), operationToken)
                    .ConfigureAwait(true);
            }, cancellationToken).ConfigureAwait(true);
            VersionStatus = Localize(
                $"Updated {result!.PreviousVersion} to {result.AppliedVersion}. Restore point: {result.RestorePointPath}",
                $"Đã cập nhật {result.PreviousVersion} lên {result.AppliedVersion}. Điểm khôi phục: {result.RestorePointPath}");
            StatusMessage = VersionStatus;
            // The reload picks up the new version and source version ID for the modpack, and
            // OnSelectedModpackChanged clears the version list.
            await RefreshAsync(CancellationToken.None).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            VersionStatus = Localize(
                "Modpack update canceled. The previous version was restored.",
                "Đã hủy cập nhật modpack và khôi phục phiên bản trước.");
        }
        catch (Exception exception)
        {
            VersionStatus = Localize(
                "Modpack update failed: " + exception.Message,
                "Cập nhật modpack thất bại: " + exception.Message);
        }
        finally
        {
            IsInstallProgressVisible = false;
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanToggleVersionPin))]
    private async Task ToggleVersionPinAsync(CancellationToken cancellationToken)
    {
        if (SelectedModpack is null)
        {
            return;
        }

        IsBusy = true;

        try
        {
            // The new pin state is worked out before the call so that the status message matches
            // the request. The reload then fetches the stored flag.
            var shouldPin = !SelectedModpack.IsVersionPinned;
            await _communityModpackInstallationService
                .SetVersionPinnedAsync(SelectedModpack.Id, shouldPin, cancellationToken)
                .ConfigureAwait(true);
            VersionStatus = shouldPin
                ? Localize($"Pinned {SelectedModpack.Name} to {SelectedModpack.Version}.", $"Đã ghim {SelectedModpack.Name} tại {SelectedModpack.Version}.")
                : Localize("Unpinned " + SelectedModpack.Name + "; updates can be applied again.", "Đã bỏ ghim " + SelectedModpack.Name + "; có thể cập nhật lại.");
            // Reloading replaces SelectedModpack with a fresh view model carrying the new pin
            // flag. That updates VersionPinActionText and the apply and pin commands.
            await RefreshAsync(cancellationToken).ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            VersionStatus = Localize(
                "Could not change version pin: " + exception.Message,
                "Không thể thay đổi ghim phiên bản: " + exception.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanBrowseFiles))]
    private void BrowseImport()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Select modpack",
            Filter = "Modrinth or CurseForge modpack (*.mrpack;*.zip)|*.mrpack;*.zip|Modrinth modpack (*.mrpack)|*.mrpack|CurseForge modpack (*.zip)|*.zip|All files (*.*)|*.*",
            CheckFileExists = true,
            Multiselect = false
        };

        // ShowDialog returns a nullable bool. Only an explicit true, meaning the user confirmed,
        // changes ImportPath.
        if (dialog.ShowDialog() == true)
        {
            ImportPath = dialog.FileName;
        }
    }

    [RelayCommand(CanExecute = nameof(CanBrowseFiles))]
    private void BrowseExport()
    {
        var dialog = new SaveFileDialog
        {
            Title = "Export Modrinth modpack",
            Filter = "Modrinth modpack (*.mrpack)|*.mrpack|All files (*.*)|*.*",
            AddExtension = true,
            DefaultExt = ".mrpack",
            FileName = string.IsNullOrWhiteSpace(ExportPath) ? "modpack.mrpack" : Path.GetFileName(ExportPath)
        };

        // The dialog opens in the export path's folder only when that folder exists. Otherwise it
        // keeps its own default folder.
        var directory = GetExistingDirectory(ExportPath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            dialog.InitialDirectory = directory;
        }

        if (dialog.ShowDialog() == true)
        {
            ExportPath = dialog.FileName;
        }
    }

    [RelayCommand(CanExecute = nameof(CanCancelOperation))]
    private void CancelOperation()
    {
        // Cancels both a running search and the launcher task. Each operation then reports its own
        // cancel message, which replaces the interim text set here.
        _activeOperationCancellation?.Cancel();
        _launcherTasks.Cancel();
        StatusMessage = "Cancel requested...";
        ProgressMessage = "Cancel requested...";
    }

    [RelayCommand]
    private void OpenResultDetails(ModSearchResultViewModel? result)
    {
        if (result is null)
        {
            return;
        }

        // The details page receives an install delegate bound to this result, so installing from
        // there goes through InstallCommunityModpackAsync here.
        _navigationService.NavigateTo<ModLibraryItemDetailsViewModel>(
            ModLibraryDetailsRequest.FromSearch(
                result,
                "Community modpack",
                cancellationToken => InstallCommunityModpackAsync(result, cancellationToken),
                false));
    }

    [RelayCommand]
    private void OpenModpackDetails(ModpackSummaryViewModel? modpack)
    {
        if (modpack is not null)
        {
            _navigationService.NavigateTo<ModLibraryItemDetailsViewModel>(
                ModLibraryDetailsRequest.FromModpack(modpack));
        }
    }

    /// <summary>
    /// Shared wrapper for import and export: it sets the busy and progress state, runs the action
    /// as a launcher task, and reloads on success. The action writes its own success status.
    /// </summary>
    private async Task RunModpackActionAsync(string operationTitle, Func<IProgress<InstallProgress>, CancellationToken, Task> action, CancellationToken cancellationToken, bool showFailureNotification = false)
    {
        IsBusy = true;
        IsInstallProgressVisible = true;
        ProgressPercent = 0;
        ProgressMessage = "Preparing modpack action...";

        try
        {
            // The action receives the mirrored progress reporter and the task's own token, not the
            // command's token.
            await _launcherTasks.RunAsync(operationTitle, async (launcherProgress, operationToken) =>
            {
                IProgress<InstallProgress> progress = CreateMirroredProgress(launcherProgress);
                await action(progress, operationToken).ConfigureAwait(true);
            }, cancellationToken).ConfigureAwait(true);
            ProgressPercent = 100;
            await RefreshAsync(CancellationToken.None).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "Modpack action canceled.";
            ProgressMessage = StatusMessage;
        }
        catch (Exception exception)
        {
            StatusMessage = "Modpack action failed: " + exception.Message;
            if (showFailureNotification)
            {
                // The failure notification is named after the import file. When that name is
                // blank, the operation title is used instead. Export does not request this
                // notification.
                var packName = Path.GetFileNameWithoutExtension(ImportPath);
                _notificationService.ShowModpackInstallFailure(string.IsNullOrWhiteSpace(packName) ? operationTitle : packName, exception.Message, false);
            }
        }
        finally
        {
            IsInstallProgressVisible = false;
            IsBusy = false;
        }
    }

    private async Task<Domain.Entities.MinecraftInstance> RequireSelectedInstanceAsync(CancellationToken cancellationToken)
    {
        var instance = await _instanceWorkflowService.GetSelectedAsync(cancellationToken).ConfigureAwait(true);
        // Throws InvalidOperationException with a user-facing message, which callers show as the
        // failure text.
        return instance ?? throw new InvalidOperationException("Select an instance in Library first.");
    }

    /// <summary>
    /// Handlers are awaited one at a time, in subscription order. An exception from one stops the
    /// rest and propagates to the caller.
    /// </summary>
    private async Task NotifyCommunityModpackInstalledAsync(Guid instanceId)
    {
        var handler = CommunityModpackInstalled;
        if (handler is null)
        {
            return;
        }

        var eventArgs = new CommunityModpackInstalledEventArgs(instanceId);
        // Goes through the invocation list because invoking a multicast delegate that returns a
        // Task would return only the last handler's task, and the earlier ones would not be
        // awaited.
        foreach (var subscriber in handler.GetInvocationList().Cast<CommunityModpackInstalledEventHandler>())
        {
            await subscriber(this, eventArgs).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Returns the selected instance's ID. Any exception, or having no selection, yields null
    /// rather than an error.
    /// </summary>
    private async Task<Guid?> TryGetSelectedInstanceIdAsync()
    {
        try
        {
            return (await _instanceWorkflowService.GetSelectedAsync(CancellationToken.None).ConfigureAwait(true))?.Id;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// True only when an instance is selected, it differs from previousInstanceId, and the service
    /// reports a pending install for it. Any exception yields false.
    /// </summary>
    private async Task<bool> HasNewPendingInstallAsync(Guid? previousInstanceId)
    {
        try
        {
            var selected = await _instanceWorkflowService.GetSelectedAsync(CancellationToken.None).ConfigureAwait(true);
            return selected is not null
                && selected.Id != previousInstanceId
                && await _communityModpackInstallationService.HasPendingInstallAsync(selected.Id, CancellationToken.None).ConfigureAwait(true);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A result counts as installed when its project ID is in the ID set or its normalized title is
    /// in the name set. Both checks ignore case.
    /// </summary>
    private void MarkInstalledResults()
    {
        foreach (var result in Results)
        {
            result.SetInstalled(_installedProjectIds.Contains(result.ProjectId) || _installedNames.Contains(NormalizeContentName(result.Title)));
        }

        // The install commands and CanInstallSelected depend on each row's installed flag, which
        // this loop may have changed.
        InstallSelectedCommand.NotifyCanExecuteChanged();
        InstallResultCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanInstallSelected));
    }

    private void ApplyImportedModpackFilter(Guid? preferredSelectedId = null)
    {
        // An explicit preferred ID wins. Otherwise the current selection is kept if it still
        // passes the filter, and failing that the first visible modpack is selected.
        var selectedId = preferredSelectedId ?? SelectedModpack?.Id;
        Modpacks.Clear();

        foreach (var modpack in _allModpacks.Where(MatchesImportedModpackSearch))
        {
            Modpacks.Add(modpack);
        }

        // Setting SelectedModpack here runs OnSelectedModpackChanged. That refills the edit fields
        // and resets the version state for the chosen modpack, or clears them when nothing is
        // visible.
        SelectedModpack = Modpacks.FirstOrDefault(modpack => modpack.Id == selectedId) ?? Modpacks.FirstOrDefault();

        OnPropertyChanged(nameof(EmptyStateTitle));
        OnPropertyChanged(nameof(EmptyStateMessage));
        OnPropertyChanged(nameof(ImportedModpackSearchSummary));
        NotifyOperationStateChanged();
    }

    /// <summary>
    /// Each selection change discards loaded versions and reloads the edit fields. Edits that were
    /// not saved are lost when another modpack is selected.
    /// </summary>
    partial void OnSelectedModpackChanged(ModpackSummaryViewModel? value)
    {
        EditName = value?.Name ?? string.Empty;
        EditVersion = value?.Version ?? string.Empty;
        EditSummary = value?.Summary ?? string.Empty;
        AvailableVersions.Clear();
        SelectedVersion = null;
        // Picks one of four version hints. There is one for no selection, one for a modpack
        // without an online source, one for a pinned modpack, and one for an unpinned modpack with
        // a source.
        VersionStatus = value is null
            ? Localize("Select a sourced modpack to check versions.", "Chọn modpack có nguồn trực tuyến để kiểm tra phiên bản.")
            : value.HasUpdateSource
                ? value.IsVersionPinned
                    ? Localize($"Pinned to {value.Version}. Unpin before applying another version.", $"Đang ghim tại {value.Version}. Hãy bỏ ghim trước khi áp dụng phiên bản khác.")
                    : Localize("Check versions to view updates and changelogs.", "Kiểm tra phiên bản để xem cập nhật và nhật ký thay đổi.")
                : Localize("Local imports do not have an online update source.", "Modpack nhập từ máy không có nguồn cập nhật trực tuyến.");
        RollbackCommand.NotifyCanExecuteChanged();
        SaveMetadataCommand.NotifyCanExecuteChanged();
        CheckVersionsCommand.NotifyCanExecuteChanged();
        ApplyVersionCommand.NotifyCanExecuteChanged();
        ToggleVersionPinCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanSaveMetadata));
        OnPropertyChanged(nameof(CanCheckVersions));
        OnPropertyChanged(nameof(CanApplyVersion));
        OnPropertyChanged(nameof(CanToggleVersionPin));
        OnPropertyChanged(nameof(VersionPinActionText));
    }

    partial void OnSelectedResultChanged(ModSearchResultViewModel? value)
    {
        InstallSelectedCommand.NotifyCanExecuteChanged();
        InstallResultCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Changing the sort starts a new search at once, unless defaults are being set or a search is
    /// already running. The task is discarded, and SearchPageAsync reports its own errors in the
    /// status.
    /// </summary>
    partial void OnSelectedSortOptionChanged(ModFilterOption? value)
    {
        if (!_suppressFilterSearch && CanSearch)
        {
            // Calls the method directly rather than the command, which is why CanSearch is checked
            // by hand above.
            _ = SearchAsync(CancellationToken.None);
        }
    }

    partial void OnSelectedCategoryOptionChanged(ModFilterOption? value)
    {
        if (!_suppressFilterSearch && CanSearch)
        {
            _ = SearchAsync(CancellationToken.None);
        }
    }

    partial void OnSearchQueryChanged(string value)
    {
        // Setting the total to the current count makes CanLoadMoreResults false. Further pages
        // cannot be loaded under the new query until a new search runs.
        _resultTotalHits = Results.Count;
        SearchCommand.NotifyCanExecuteChanged();
        LoadMoreResultsCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanLoadMoreResults));
    }

    partial void OnImportedModpackSearchQueryChanged(string value)
    {
        // Filters the already loaded list locally and keeps the current selection if it still
        // matches. No service is called.
        ApplyImportedModpackFilter(SelectedModpack?.Id);
    }

    partial void OnImportPathChanged(string value)
    {
        ImportCommand.NotifyCanExecuteChanged();
    }

    partial void OnExportPathChanged(string value)
    {
        ExportCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Only CanSaveMetadata reads EditName. The other commands are re-raised along with it.
    /// </summary>
    partial void OnEditNameChanged(string value)
    {
        SaveMetadataCommand.NotifyCanExecuteChanged();
        CheckVersionsCommand.NotifyCanExecuteChanged();
        ApplyVersionCommand.NotifyCanExecuteChanged();
        ToggleVersionPinCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanSaveMetadata));
        OnPropertyChanged(nameof(CanCheckVersions));
        OnPropertyChanged(nameof(CanApplyVersion));
        OnPropertyChanged(nameof(CanToggleVersionPin));
    }

    /// <summary>
    /// A busy change affects every command's CanExecute, so all of them, and the matching Can
    /// properties, are raised again.
    /// </summary>
    partial void OnIsBusyChanged(bool value)
    {
        NotifyPendingActions();
        ImportCommand.NotifyCanExecuteChanged();
        SearchCommand.NotifyCanExecuteChanged();
        LoadMoreResultsCommand.NotifyCanExecuteChanged();
        InstallSelectedCommand.NotifyCanExecuteChanged();
        InstallResultCommand.NotifyCanExecuteChanged();
        ExportCommand.NotifyCanExecuteChanged();
        RollbackCommand.NotifyCanExecuteChanged();
        SaveMetadataCommand.NotifyCanExecuteChanged();
        CheckVersionsCommand.NotifyCanExecuteChanged();
        ApplyVersionCommand.NotifyCanExecuteChanged();
        ToggleVersionPinCommand.NotifyCanExecuteChanged();
        BrowseImportCommand.NotifyCanExecuteChanged();
        BrowseExportCommand.NotifyCanExecuteChanged();
        CancelOperationCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanImport));
        OnPropertyChanged(nameof(CanBrowseFiles));
        OnPropertyChanged(nameof(CanCancelOperation));
        OnPropertyChanged(nameof(CanSearch));
        OnPropertyChanged(nameof(CanLoadMoreResults));
        OnPropertyChanged(nameof(CanInstallSelected));
        OnPropertyChanged(nameof(CanExport));
        OnPropertyChanged(nameof(CanRollback));
        OnPropertyChanged(nameof(CanSaveMetadata));
        OnPropertyChanged(nameof(CanCheckVersions));
        OnPropertyChanged(nameof(CanApplyVersion));
        OnPropertyChanged(nameof(CanToggleVersionPin));
    }

    partial void OnIsSearchingChanged(bool value)
    {
        SearchCommand.NotifyCanExecuteChanged();
        LoadMoreResultsCommand.NotifyCanExecuteChanged();
        CancelOperationCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanSearch));
        OnPropertyChanged(nameof(CanLoadMoreResults));
        OnPropertyChanged(nameof(CanCancelOperation));
    }

    partial void OnSelectedVersionChanged(ModpackVersionOption? value)
    {
        ApplyVersionCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanApplyVersion));
    }

    /// <summary>
    /// Each update sets this page's progress fields and is then passed on to the launcher task's
    /// reporter. Progress&lt;T&gt; delivers updates through the synchronization context it captures
    /// when it is created.
    /// </summary>
    private IProgress<InstallProgress> CreateMirroredProgress(IProgress<InstallProgress> launcherProgress)
    {
        return new Progress<InstallProgress>(progress =>
        {
            ReportProgress(progress);
            launcherProgress.Report(progress);
        });
    }

    private void OnLauncherTaskPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ILauncherTaskService.IsOperationRunning))
        {
            NotifyOperationStateChanged();
        }
    }

    /// <summary>
    /// Called when the task service's running flag changes and after the imported list is
    /// refiltered. It mirrors OnIsBusyChanged because both flags feed IsOperationInProgress.
    /// </summary>
    private void NotifyOperationStateChanged()
    {
        NotifyPendingActions();
        ImportCommand.NotifyCanExecuteChanged();
        SearchCommand.NotifyCanExecuteChanged();
        LoadMoreResultsCommand.NotifyCanExecuteChanged();
        InstallSelectedCommand.NotifyCanExecuteChanged();
        InstallResultCommand.NotifyCanExecuteChanged();
        ExportCommand.NotifyCanExecuteChanged();
        RollbackCommand.NotifyCanExecuteChanged();
        SaveMetadataCommand.NotifyCanExecuteChanged();
        CheckVersionsCommand.NotifyCanExecuteChanged();
        ApplyVersionCommand.NotifyCanExecuteChanged();
        ToggleVersionPinCommand.NotifyCanExecuteChanged();
        BrowseImportCommand.NotifyCanExecuteChanged();
        BrowseExportCommand.NotifyCanExecuteChanged();
        CancelOperationCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanImport));
        OnPropertyChanged(nameof(CanSearch));
        OnPropertyChanged(nameof(CanLoadMoreResults));
        OnPropertyChanged(nameof(CanInstallSelected));
        OnPropertyChanged(nameof(CanExport));
        OnPropertyChanged(nameof(CanRollback));
        OnPropertyChanged(nameof(CanSaveMetadata));
        OnPropertyChanged(nameof(CanCheckVersions));
        OnPropertyChanged(nameof(CanApplyVersion));
        OnPropertyChanged(nameof(CanToggleVersionPin));
        OnPropertyChanged(nameof(CanBrowseFiles));
        OnPropertyChanged(nameof(CanCancelOperation));
    }

    /// <summary>
    /// The previous source is disposed without being canceled. It is then replaced by one linked to
    /// the caller's token, so either the caller or CancelOperation can stop the new search.
    /// </summary>
    private CancellationTokenSource BeginOperation(CancellationToken cancellationToken)
    {
        _activeOperationCancellation?.Dispose();
        _activeOperationCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        return _activeOperationCancellation;
    }

    private void EndOperation(CancellationTokenSource operation)
    {
        // The field is cleared only if it still holds this search's source. A newer search that
        // started meanwhile keeps its own source.
        if (ReferenceEquals(_activeOperationCancellation, operation))
        {
            _activeOperationCancellation = null;
        }

        operation.Dispose();
    }

    /// <summary>
    /// Splits the query on spaces, and every word must appear in at least one field. For example,
    /// "sky 1.20" matches a modpack named "Skyblock" whose version contains "1.20".
    /// </summary>
    private bool MatchesImportedModpackSearch(ModpackSummaryViewModel modpack)
    {
        var query = ImportedModpackSearchQuery.Trim();
        if (query.Length == 0)
        {
            return true;
        }

        return query.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .All(token => ImportedModpackContainsToken(modpack, token));
    }

    private static bool ImportedModpackContainsToken(ModpackSummaryViewModel modpack, string token)
    {
        return ContainsToken(modpack.Name, token)
            || ContainsToken(modpack.Version, token)
            || ContainsToken(modpack.Summary, token)
            || ContainsToken(modpack.SourceFilePath, token)
            || ContainsToken(modpack.ModrinthProjectId, token)
            || ContainsToken(modpack.CurseForgeProjectId, token)
            || ContainsToken(modpack.CreatedAt.ToString("g", CultureInfo.CurrentCulture), token);
    }

    private static bool ContainsToken(string? value, string token)
    {
        // Blank or null fields never match. Otherwise, a case-insensitive substring test is used.
        return !string.IsNullOrWhiteSpace(value) && value.Contains(token, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the folder of the path only when that folder exists on disk. Otherwise it returns
    /// null, so the dialog keeps its default folder.
    /// </summary>
    private static string? GetExistingDirectory(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        var directory = Path.GetDirectoryName(path);
        return string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory) ? null : directory;
    }

    private void ReportProgress(InstallProgress progress)
    {
        // A zero or negative total is shown as one step, and the completed count is capped at the
        // total. For example, 3 completed of 0 total is displayed as (1/1). The percent itself is
        // taken unchanged from the report.
        var total = progress.TotalSteps <= 0 ? 1 : progress.TotalSteps;
        var completed = Math.Min(progress.CompletedSteps, total);
        ProgressPercent = progress.Percent;
        ProgressMessage = progress.FileName is null
            ? $"{progress.Stage} ({completed}/{total})"
            : $"{progress.Stage}: {progress.FileName} ({completed}/{total})";
    }

    /// <summary>
    /// Strips the last extension and any folder part, then trims. For example, "Alpha.mrpack"
    /// becomes "Alpha", and "Pack 1.2" becomes "Pack 1". If nothing remains, as with ".zip", the
    /// trimmed input is returned.
    /// </summary>
    private static string NormalizeContentName(string value)
    {
        var withoutExtension = Path.GetFileNameWithoutExtension(value);
        var normalized = string.IsNullOrWhiteSpace(withoutExtension) ? value : withoutExtension;
        return normalized.Trim();
    }

    /// <summary>
    /// Only the extension is checked, ignoring case. A file ending in .ZIP also goes to the
    /// CurseForge importer.
    /// </summary>
    private static bool IsCurseForgeArchive(string path)
    {
        return Path.GetExtension(path).Equals(".zip", StringComparison.OrdinalIgnoreCase);
    }

    public bool HasPendingInstalls => PendingInstalls.Count > 0;

    public string PendingInstallsTitle => Localize("Unfinished installations", "Bản tải dở");

    public string PendingInstallDetails
    {
        get
        {
            var item = SelectedPendingInstall;
            if (item is null)
            {
                return string.Empty;
            }

            // Chooses one of four action lines. The confirmation prompt comes first, then the
            // reason deletion is blocked, then the older-instance warning, and otherwise the note
            // that files are kept.
            var action = IsPendingDeleteConfirmation
                ? Localize("Delete these unfinished installation files? Shared downloads are kept.", "Xóa các tệp cài đặt dở này? Cache tải dùng chung được giữ lại.")
                : !item.CanDiscard
                    ? Localize("Deletion is disabled to protect player data or a prepared installation. You can continue installing.", "Không cho xóa để bảo vệ dữ liệu người chơi hoặc bản cài đã chuẩn bị xong. Bạn có thể tiếp tục cài.")
                    : item.IsLegacyInstance
                        ? Localize("Unfinished instance from an older launcher. Review it before deleting.", "Instance cài dở từ bản launcher cũ. Hãy kiểm tra trước khi xóa.")
                        : Localize("Downloaded files are saved. Continuing will not create another instance.", "Các tệp đã tải được giữ lại. Tiếp tục sẽ không tạo thêm instance.");

            // Converts bytes to mebibytes with one decimal. For example, 5,242,880 retained bytes
            // show as 5.0 MB.
            return $"{item.Source} • {item.Version} • {item.RetainedBytes / 1_048_576d:N1} MB\n{action}";
        }
    }

    public string ResumePendingButtonText => Localize("Continue", "Tiếp tục");

    public string DiscardPendingButtonText => IsPendingDeleteConfirmation
        ? Localize("Confirm deletion", "Xác nhận xóa")
        : Localize("Delete unfinished install", "Xóa bản tải dở");

    public string CancelDiscardButtonText => Localize("Keep files", "Giữ lại");

    public bool CanResumePending => !IsOperationInProgress && SelectedPendingInstall is not null;

    /// <summary>
    /// Deleting also requires that the pending item allows it, on top of the conditions for
    /// resuming.
    /// </summary>
    public bool CanDiscardPending => CanResumePending && SelectedPendingInstall?.CanDiscard == true;

    /// <summary>
    /// Shares the file-browse enable rule, so it is disabled during any operation. It also returns
    /// immediately if an operation is running when it is called.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanBrowseFiles))]
    public Task RefreshPendingListAsync()
    {
        return IsOperationInProgress ? Task.CompletedTask : RefreshPendingAfterOperationAsync();
    }

    private async Task RefreshPendingInstallsAsync(CancellationToken cancellationToken)
    {
        // The selected pending item is kept by ID across the reload. If it is gone, the first item
        // is selected, or none when the list is empty.
        var selectedId = SelectedPendingInstall?.Id;
        var pending = await _communityModpackInstallationService.GetPendingInstallsAsync(cancellationToken).ConfigureAwait(true);
        PendingInstalls.Clear();
        foreach (var item in pending)
        {
            PendingInstalls.Add(item);
        }

        SelectedPendingInstall = PendingInstalls.FirstOrDefault(item => item.Id == selectedId) ?? PendingInstalls.FirstOrDefault();
        OnPropertyChanged(nameof(HasPendingInstalls));
        NotifyPendingActions();
    }

    /// <summary>
    /// Used in finally blocks and after failures, so it never throws. A read error is appended to
    /// whatever status is already shown.
    /// </summary>
    private async Task RefreshPendingAfterOperationAsync()
    {
        try
        {
            await RefreshPendingInstallsAsync(CancellationToken.None).ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            StatusMessage += Localize(" Could not read unfinished installs: " + exception.Message, " Không đọc được bản tải dở: " + exception.Message);
        }
    }

    [ObservableProperty]
    private PendingModpackInstall? selectedPendingInstall;

    /// <summary>
    /// True between the first and second press of the delete button. DiscardPendingAsync deletes
    /// only on the second press.
    /// </summary>
    [ObservableProperty]
    private bool isPendingDeleteConfirmation;

    [RelayCommand(CanExecute = nameof(CanResumePending))]
    private async Task ResumePendingAsync(CancellationToken cancellationToken)
    {
        var item = SelectedPendingInstall;
        if (item is null)
        {
            return;
        }

        // Starting a resume cancels any delete confirmation that was pending for this item.
        IsPendingDeleteConfirmation = false;
        IsBusy = true;
        IsInstallProgressVisible = true;
        ProgressPercent = 0;
        try
        {
            CommunityModpackInstallResult? result = null;
            await _launcherTasks.RunAsync(item.Name, async (launcherProgress, token) =>
            {
                result = await _communityModpackInstallationService
                    .ResumePendingInstallAsync(item.Id, CreateMirroredProgress(launcherProgress), token)
                    .ConfigureAwait(true);
            }, cancellationToken).ConfigureAwait(true);
            ProgressPercent = 100;
            StatusMessage = Localize("Installed " + item.Name + ".", "Đã cài " + item.Name + ".");
            await RefreshAsync(CancellationToken.None).ConfigureAwait(true);
            // Subscribers are told about the instance only after the reload, so they see the
            // updated lists. Their failure does not undo the install, so it is only noted.
            try
            {
                await NotifyCommunityModpackInstalledAsync(result!.InstanceId).ConfigureAwait(true);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                StatusMessage += Localize(
                    " The modpack is installed, but the library refresh failed: " + exception.Message,
                    " Modpack đã được cài, nhưng không làm mới được thư viện: " + exception.Message);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation keeps the downloaded files. The finally block reloads the list, so the
            // item stays available to continue.
            StatusMessage = Localize("Installation stopped. Downloaded files were kept.", "Đã dừng cài. Các tệp đã tải được giữ lại.");
        }
        catch (Exception exception)
        {
            // The raw error becomes the status. The failure notification marks the install as
            // resumable.
            StatusMessage = exception.Message;
            _notificationService.ShowModpackInstallFailure(item.Name, exception.Message, canResume: true);
        }
        finally
        {
            await RefreshPendingAfterOperationAsync().ConfigureAwait(true);
            // Set after the pending reload, so it includes any read-error note that the reload
            // appended to the status.
            ProgressMessage = StatusMessage;
            IsInstallProgressVisible = false;
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanDiscardPending))]
    private async Task DiscardPendingAsync(CancellationToken cancellationToken)
    {
        var item = SelectedPendingInstall;
        if (item is null)
        {
            return;
        }

        // The first press only arms the confirmation and changes the button text. Nothing is
        // deleted until the command runs again while the flag is set.
        if (!IsPendingDeleteConfirmation)
        {
            IsPendingDeleteConfirmation = true;
            return;
        }

        IsBusy = true;
        try
        {
            await _communityModpackInstallationService.DiscardPendingInstallAsync(item.Id, cancellationToken).ConfigureAwait(true);
            StatusMessage = Localize("Deleted unfinished installation: " + item.Name + ".", "Đã xóa bản tải dở: " + item.Name + ".");
        }
        catch (Exception exception)
        {
            StatusMessage = exception.Message;
        }
        finally
        {
            // The confirmation is reset whether or not the delete succeeded, so another delete
            // needs two presses again.
            IsPendingDeleteConfirmation = false;
            await RefreshPendingAfterOperationAsync().ConfigureAwait(true);
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void CancelDiscardPending()
    {
        IsPendingDeleteConfirmation = false;
    }

    partial void OnSelectedPendingInstallChanged(PendingModpackInstall? value)
    {
        // Selecting another pending item drops an armed confirmation, so the second press cannot
        // delete a different item from the one confirmed.
        IsPendingDeleteConfirmation = false;
        NotifyPendingActions();
    }

    partial void OnIsPendingDeleteConfirmationChanged(bool value)
    {
        OnPropertyChanged(nameof(DiscardPendingButtonText));
        OnPropertyChanged(nameof(PendingInstallDetails));
    }

    /// <summary>
    /// Resume, discard and refresh depend on the busy state, the selected pending item and that
    /// item's CanDiscard flag. The detail text also depends on the selection.
    /// </summary>
    private void NotifyPendingActions()
    {
        ResumePendingCommand.NotifyCanExecuteChanged();
        DiscardPendingCommand.NotifyCanExecuteChanged();
        RefreshPendingListCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(PendingInstallDetails));
        OnPropertyChanged(nameof(CanResumePending));
        OnPropertyChanged(nameof(CanDiscardPending));
    }
}
