/*
 * Keeps the launcher's instance library in sync with a workflow service and drives the create,
 * edit, select and delete forms bound to it. Initialization loads Java runtimes, Minecraft
 * versions and loader versions in order, then the instance list, so edit fields that load when a
 * selection lands can match entries in those lists. Selection, filter and form changes trigger
 * reloads through the generated property-changed hooks, and command availability is refreshed from
 * those hooks and from IsBusy. Deleting an instance and saving an edit whose analysis calls for
 * confirmation are two-step: the first command stores a pending target in private fields, and a
 * later confirm or cancel consumes or clears it. Loader-version lists are fetched per target
 * collection, and only the newest fetch for a collection may fill it.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NovaLauncher.App.Localization;
using NovaLauncher.Application.Interfaces;
using NovaLauncher.Application.Models;
using NovaLauncher.Domain.Entities;
using NovaLauncher.Domain.Enums;

namespace NovaLauncher.App.ViewModels;

public sealed partial class LibraryViewModel : PageViewModelBase
{
    /// <summary>
    /// Its null loader type reaches GetInstancesAsync as null, so choosing this entry lists
    /// instances of every loader.
    /// </summary>
    private static readonly LoaderFilterOption AllLoadersFilter = new(
        "All loaders",
        null);

    /// <summary>
    /// Default sort, shared with SortOptions so the initial SelectedSortOption is an entry of that
    /// list.
    /// </summary>
    private static readonly InstanceSortOption NameSort = new(
        "Sort by name",
        InstanceSortMode.Name);

    /// <summary>
    /// A null runtime id stands for no override; choosing it sends a null JavaRuntimeId in the
    /// update request.
    /// </summary>
    private static readonly JavaRuntimeChoice AutomaticJavaChoice = new(
        null,
        "Automatic compatible Java",
        string.Empty);

    /// <summary>
    /// Used only when the version catalog throws something other than a cancellation.
    /// </summary>
    private static readonly IReadOnlyList<MinecraftVersionOption> FallbackMinecraftVersions =
    [
        new("1.21.1", "release"),
        new("1.20.1", "release"),
        new("1.19.4", "release"),
        new("1.18.2", "release"),
        new("1.16.5", "release"),
        new("1.12.2", "release")
    ];

    private readonly IInstanceWorkflowService _instanceWorkflowService;
    private readonly IJavaRuntimeRepository _javaRuntimeRepository;
    private readonly IMinecraftVersionCatalogService _versionCatalogService;
    private readonly IModLoaderCatalogService _modLoaderCatalogService;
    private readonly ILocalizationService _localizationService;

    /// <summary>
    /// Instance chosen by the first delete click; set only by DeleteSelectedConfiguration and read
    /// by the confirm command, so a later selection change does not retarget a pending delete.
    /// </summary>
    private Guid? pendingDeleteInstanceId;
    /// <summary>
    /// Together with pendingChangeRequest, this holds an edit whose analysis required confirmation,
    /// so the confirm command applies exactly what was analyzed, not whatever the edit fields hold
    /// by then.
    /// </summary>
    private Guid? pendingChangeInstanceId;
    private InstanceUpdateRequest? pendingChangeRequest;
    /// <summary>
    /// Shared by every caller of EnsureInitializedAsync; replaced only after a cancel or fault.
    /// </summary>
    private Task? _initializationTask;
    /// <summary>
    /// Maps each loader-version list to a marker object for its latest load; a load compares its
    /// own marker against this entry after awaiting to tell whether a newer load has taken over.
    /// </summary>
    private readonly Dictionary<ObservableCollection<LoaderVersionOption>, object> _latestLoaderLoads = new();

    public LibraryViewModel(
        IInstanceWorkflowService instanceWorkflowService,
        IJavaRuntimeRepository javaRuntimeRepository,
        IMinecraftVersionCatalogService versionCatalogService,
        IModLoaderCatalogService modLoaderCatalogService,
        ILocalizationService localizationService)
        : base("Library", "Create, select and edit Minecraft instances.")
    {
        _instanceWorkflowService = instanceWorkflowService;
        _javaRuntimeRepository = javaRuntimeRepository;
        _versionCatalogService = versionCatalogService;
        _modLoaderCatalogService = modLoaderCatalogService;
        _localizationService = localizationService;
        // Needed so the Vanilla status texts are retranslated when the language changes.
        _localizationService.LanguageChanged += OnLanguageChanged;
    }

    [ObservableProperty]
    public partial string SearchText { get; set; } = string.Empty;

    [ObservableProperty]
    public partial LoaderFilterOption? SelectedLoaderFilter { get; set; } = AllLoadersFilter;

    [ObservableProperty]
    public partial InstanceSortOption? SelectedSortOption { get; set; } = NameSort;

    [ObservableProperty]
    public partial InstanceSummary? SelectedInstance { get; set; }

    [ObservableProperty]
    public partial Guid? SelectedInstanceId { get; set; }

    [ObservableProperty]
    public partial string NewInstanceName { get; set; } = "New Instance 1";

    [ObservableProperty]
    public partial string NewMinecraftVersion { get; set; } = "1.21.1";

    [ObservableProperty]
    public partial LoaderType NewLoaderType { get; set; } = LoaderType.Vanilla;

    [ObservableProperty]
    public partial string NewLoaderVersion { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string NewLoaderVersionStatus { get; set; } = "Vanilla needs no loader version.";

    [ObservableProperty]
    public partial string NewDescription { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string EditInstanceName { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string EditMinecraftVersion { get; set; } = string.Empty;

    [ObservableProperty]
    public partial LoaderType EditLoaderType { get; set; } = LoaderType.Vanilla;

    [ObservableProperty]
    public partial string EditLoaderVersion { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string EditLoaderVersionStatus { get; set; } = "Vanilla needs no loader version.";

    [ObservableProperty]
    public partial string EditDescription { get; set; } = string.Empty;

    [ObservableProperty]
    public partial JavaRuntimeChoice? SelectedJavaRuntimeOverride { get; set; }

    [ObservableProperty]
    public partial string StatusMessage { get; set; } = "Create an instance, select it, then use Home to install and launch.";

    [ObservableProperty]
    public partial bool IsBusy { get; set; }

    [ObservableProperty]
    public partial bool IsDeleteConfirmationPending { get; set; }

    [ObservableProperty]
    public partial string DeleteConfirmationMessage { get; set; } =
        "Select an instance before deleting it from the launcher.";

    [ObservableProperty]
    public partial bool IsChangeConfirmationPending { get; set; }

    [ObservableProperty]
    public partial string ChangeConfirmationMessage { get; set; } = string.Empty;

    /// <summary>
    /// Starts initialization once, restarting it after a canceled or faulted attempt.
    /// </summary>
    public Task EnsureInitializedAsync(CancellationToken cancellationToken = default)
    {
        // A running or successfully finished task is returned as is, so concurrent callers await
        // one initialization and its cancellation token comes from the call that started it.
        if (_initializationTask is null || _initializationTask.IsCanceled || _initializationTask.IsFaulted)
        {
            _initializationTask = InitializeAsync(cancellationToken);
        }

        return _initializationTask;
    }

    public ObservableCollection<InstanceSummary> Instances { get; } = [];

    public ObservableCollection<JavaRuntimeChoice> JavaRuntimeChoices { get; } = [];

    public ObservableCollection<MinecraftVersionOption> MinecraftVersions { get; } = [];

    public ObservableCollection<LoaderVersionOption> NewLoaderVersions { get; } = [];

    public ObservableCollection<LoaderVersionOption> EditLoaderVersions { get; } = [];

    public IReadOnlyList<LoaderFilterOption> LoaderFilters { get; } = [
        AllLoadersFilter,
        new("Vanilla", LoaderType.Vanilla),
        new("Fabric", LoaderType.Fabric),
        new("Forge", LoaderType.Forge),
        new("NeoForge", LoaderType.NeoForge),
        new("Quilt", LoaderType.Quilt)
    ];

    public IReadOnlyList<InstanceSortOption> SortOptions { get; } = [
        NameSort,
        new("Recently played", InstanceSortMode.RecentlyPlayed),
        new("Created date", InstanceSortMode.CreatedDate),
        new("Favorites first", InstanceSortMode.FavoritesFirst)
    ];

    public IReadOnlyList<LoaderType> CreatableLoaderTypes { get; } = [
        LoaderType.Vanilla,
        LoaderType.Fabric,
        LoaderType.Forge,
        LoaderType.NeoForge,
        LoaderType.Quilt
    ];

    public string EmptyStateTitle => "Instance setup";

    public string EmptyStateMessage => "Create an instance here, select it, then use Home to install, repair, and launch it.";

    public bool HasInstances => Instances.Count > 0;

    /// <summary>
    /// Example: Forge with a blank NewLoaderVersion gives false, while Vanilla with a blank loader
    /// version can still create.
    /// </summary>
    public bool CanCreateInstance =>
        !IsBusy &&
        !string.IsNullOrWhiteSpace(NewInstanceName) &&
        !string.IsNullOrWhiteSpace(NewMinecraftVersion) &&
        (!RequiresLoaderVersion(NewLoaderType) || !string.IsNullOrWhiteSpace(NewLoaderVersion));

    public bool CanSaveSelectedInstance =>
        !IsBusy &&
        SelectedInstance is not null &&
        !string.IsNullOrWhiteSpace(EditInstanceName) &&
        !string.IsNullOrWhiteSpace(EditMinecraftVersion) &&
        (!RequiresLoaderVersion(EditLoaderType) || !string.IsNullOrWhiteSpace(EditLoaderVersion));

    public bool IsNewLoaderVersionEnabled => RequiresLoaderVersion(NewLoaderType);

    public bool IsEditLoaderVersionEnabled => RequiresLoaderVersion(EditLoaderType);

    /// <summary>
    /// Gets a value indicating whether a profile change is awaiting a second click.
    /// </summary>
    public bool HasPendingChange => IsChangeConfirmationPending && pendingChangeInstanceId is not null && pendingChangeRequest is not null;

    private async Task InitializeAsync(CancellationToken cancellationToken)
    {
        // Java choices load first so the details load triggered by LoadAsync's selection can match
        // the instance's runtime; Minecraft versions load before loader versions because they may
        // replace NewMinecraftVersion, which the loader query uses.
        await LoadJavaRuntimeChoicesAsync(cancellationToken).ConfigureAwait(true);
        await LoadMinecraftVersionsAsync(cancellationToken).ConfigureAwait(true);
        await LoadNewLoaderVersionsAsync(null, cancellationToken).ConfigureAwait(true);
        await LoadAsync(cancellationToken).ConfigureAwait(true);
    }

    /// <summary>
    /// ConfigureAwait(true) throughout keeps the continuations that update bound collections and
    /// properties on the captured context.
    /// </summary>
    [RelayCommand]
    private async Task LoadAsync(CancellationToken cancellationToken)
    {
        IsBusy = true;

        try
        {
            // The selection is remembered before the list is rebuilt; with no local selection, the
            // service's stored selection is used instead.
            var previousSelectedId = SelectedInstanceId ?? SelectedInstance?.Id;
            if (previousSelectedId is null)
            {
                var selected = await _instanceWorkflowService.GetSelectedAsync(cancellationToken).ConfigureAwait(true);
                previousSelectedId = selected?.Id;
            }

            var instances = await _instanceWorkflowService.GetInstancesAsync(
                SearchText,
                SelectedLoaderFilter?.LoaderType,
                cancellationToken).ConfigureAwait(true);

            // Sorting is done here rather than by the service, so changing SelectedSortOption only
            // needs a reload.
            var sortedInstances = SortInstances(instances);
            Instances.Clear();
            foreach (var instance in sortedInstances)
            {
                Instances.Add(instance);
            }

            // Example: if the previously selected id is filtered out by the search, the first
            // listed instance becomes selected; an empty list leaves the selection null.
            SelectedInstance = previousSelectedId is null
                ? Instances.FirstOrDefault()
                : Instances.FirstOrDefault(instance => instance.Id == previousSelectedId) ?? Instances.FirstOrDefault();
            SelectedInstanceId = SelectedInstance?.Id;
            StatusMessage = Instances.Count == 0 ? "No instances found." : $"{Instances.Count} instance(s) loaded.";
            // HasInstances derives from the collection count, which the generated properties do
            // not track, so it is raised explicitly.
            OnPropertyChanged(nameof(HasInstances));
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not load instances: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanCreateInstance))]
    private async Task CreateInstanceAsync(CancellationToken cancellationToken)
    {
        IsBusy = true;

        try
        {
            // Vanilla and blank versions are sent as null; other versions are trimmed, so "
            // 0.15.11 " is stored as "0.15.11".
            var loaderVersion = NewLoaderType == LoaderType.Vanilla || string.IsNullOrWhiteSpace(NewLoaderVersion)
                ? null
                : NewLoaderVersion.Trim();

            var instance = await _instanceWorkflowService.CreateAsync(
                    new InstanceCreateRequest(
                        NewInstanceName,
                        NewMinecraftVersion,
                        NewLoaderType,
                        loaderVersion,
                        NewDescription),
                    cancellationToken)
                .ConfigureAwait(true);

            // The new instance becomes the service's selected instance too, so LoadAsync's
            // fallback and other pages see it.
            await _instanceWorkflowService.SelectAsync(instance.Id, cancellationToken).ConfigureAwait(true);
            StatusMessage = "Created and selected " + instance.Name + ".";
            await LoadAsync(cancellationToken).ConfigureAwait(true);
            SelectedInstance = Instances.FirstOrDefault(summary => summary.Id == instance.Id);
            // The next suggested name uses the reloaded count; for example, three listed instances
            // give "New Instance 4".
            NewInstanceName = "New Instance " + (Instances.Count + 1);
            NewDescription = string.Empty;
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not create instance: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(HasSelectedInstance))]
    private async Task SelectAsync(CancellationToken cancellationToken)
    {
        if (SelectedInstance is null)
        {
            return;
        }

        try
        {
            await _instanceWorkflowService.SelectAsync(SelectedInstance.Id, cancellationToken).ConfigureAwait(true);
            StatusMessage = "Selected " + SelectedInstance.Name + ".";
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not select instance: " + ex.Message;
        }
    }

    [RelayCommand(CanExecute = nameof(CanSaveSelectedInstance))]
    private async Task SaveSelectedAsync(CancellationToken cancellationToken)
    {
        if (SelectedInstance is null)
        {
            return;
        }

        IsBusy = true;

        try
        {
            var loaderVersion = EditLoaderType == LoaderType.Vanilla || string.IsNullOrWhiteSpace(EditLoaderVersion)
                ? null
                : EditLoaderVersion.Trim();

            // The request carries every edit field, with the Java override id taken from the
            // chosen runtime entry.
            var request = new InstanceUpdateRequest(
                EditInstanceName,
                EditMinecraftVersion,
                EditLoaderType,
                loaderVersion,
                EditDescription,
                SelectedJavaRuntimeOverride?.RuntimeId);

            var analysis = await _instanceWorkflowService
                .AnalyzeUpdateAsync(SelectedInstance.Id, request, cancellationToken)
                .ConfigureAwait(true);

            // A change needing confirmation is only recorded here; nothing is written until
            // ConfirmProfileChangeAsync runs, and the finally block still clears IsBusy.
            if (analysis.RequiresConfirmation)
            {
                pendingChangeInstanceId = SelectedInstance.Id;
                pendingChangeRequest = request;
                IsChangeConfirmationPending = true;
                // At most six incompatible mod names are listed; with none, a localized text
                // stands in for the list.
                var modSummary = analysis.IncompatibleModNames.Count == 0
                    ? Text("SafeChangeNoIncompatibleMods")
                    : string.Join(", ", analysis.IncompatibleModNames.Take(6));

                // The localized format receives, as arguments 0 to 5 in order: current and target
                // Minecraft version, current and target loader type, the incompatible mod count
                // and the mod summary.
                ChangeConfirmationMessage = string.Format(
                    CultureInfo.CurrentCulture,
                    Text("SafeChangeConfirmationFormat"),
                    analysis.CurrentMinecraftVersion,
                    analysis.TargetMinecraftVersion,
                    analysis.CurrentLoaderType,
                    analysis.TargetLoaderType,
                    analysis.IncompatibleModNames.Count,
                    modSummary);
                StatusMessage = Text("SafeChangeAwaitingConfirmation");
                return;
            }

            await ApplyInstanceUpdateAsync(SelectedInstance.Id, request, cancellationToken).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not save instance: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(HasPendingChange))]
    private async Task ConfirmProfileChangeAsync(CancellationToken cancellationToken)
    {
        // Both pending values must be present; a cleared or half-set pending change makes this a
        // no-op.
        if (pendingChangeInstanceId is not { } instanceId || pendingChangeRequest is null)
        {
            return;
        }

        IsBusy = true;

        try
        {
            StatusMessage = Text("SafeChangeCreatingRestorePoint");
            await ApplyInstanceUpdateAsync(instanceId, pendingChangeRequest, cancellationToken).ConfigureAwait(true);
            // Cleared only after the update succeeds; on failure the pending change stays, so
            // confirming again retries the same request.
            ClearChangeConfirmation();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            StatusMessage = string.Format(
                CultureInfo.CurrentCulture,
                Text("SafeChangeFailedFormat"),
                ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(HasPendingChange))]
    private void CancelProfileChange()
    {
        ClearChangeConfirmation();
        StatusMessage = Text("SafeChangeCanceled");
    }

    private async Task ApplyInstanceUpdateAsync(
        Guid instanceId,
        InstanceUpdateRequest request,
        CancellationToken cancellationToken)
    {
        // The service returns the updated instance, whose id is used below to reselect it after
        // the reload.
        var updated = await _instanceWorkflowService.UpdateAsync(instanceId, request, cancellationToken).ConfigureAwait(true);
        StatusMessage = string.Format(
            CultureInfo.CurrentCulture,
            Text("SafeChangeAppliedFormat"),
            updated.Name);
        // The reload rebuilds Instances with fresh summaries, so the selection is set again by id
        // afterwards.
        await LoadAsync(cancellationToken).ConfigureAwait(true);
        SelectedInstance = Instances.FirstOrDefault(instance => instance.Id == updated.Id);
    }

    private void ClearChangeConfirmation()
    {
        pendingChangeInstanceId = null;
        pendingChangeRequest = null;
        IsChangeConfirmationPending = false;
        ChangeConfirmationMessage = string.Empty;
        // If IsChangeConfirmationPending was already false its hook does not run, so the dependent
        // property is raised here regardless.
        OnPropertyChanged(nameof(HasPendingChange));
    }

    [RelayCommand(CanExecute = nameof(HasSelectedInstance))]
    private void DeleteSelectedConfiguration()
    {
        if (SelectedInstance is null)
        {
            return;
        }

        // Only the first of the two delete steps; the stored id is what the confirm command
        // deletes.
        pendingDeleteInstanceId = SelectedInstance.Id;
        IsDeleteConfirmationPending = true;
        DeleteConfirmationMessage =
            "Confirm deleting '" + SelectedInstance.Name + "' from the launcher and disk. Game files will be removed.";
        StatusMessage = DeleteConfirmationMessage;
    }

    [RelayCommand(CanExecute = nameof(HasPendingDelete))]
    private async Task ConfirmDeleteSelectedConfigurationAsync(CancellationToken cancellationToken)
    {
        if (pendingDeleteInstanceId is not { } instanceId)
        {
            return;
        }

        // The name is taken only while the pending instance is still the selected one; otherwise a
        // generic label is used.
        var instanceName = SelectedInstance?.Id == instanceId
            ? SelectedInstance.Name
            : "selected instance";

        IsBusy = true;

        try
        {
            await _instanceWorkflowService.DeleteConfigurationAsync(instanceId, cancellationToken).ConfigureAwait(true);
            StatusMessage = "Deleted " + instanceName + " from the launcher and disk.";
            ClearDeleteConfirmation();
            // The deleted id is no longer listed, so LoadAsync selects the first remaining
            // instance or none.
            await LoadAsync(cancellationToken).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not remove instance configuration: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(HasPendingDelete))]
    private void CancelDeleteSelectedConfiguration()
    {
        ClearDeleteConfirmation();
        StatusMessage = "Delete cancelled.";
    }

    /// <summary>
    /// CanExecute predicate for the select and delete commands; it is re-evaluated only when
    /// OnSelectedInstanceChanged or OnIsBusyChanged notifies.
    /// </summary>
    private bool HasSelectedInstance()
    {
        return SelectedInstance is not null && !IsBusy;
    }

    private bool HasPendingDelete()
    {
        // Needs both the flag and the stored id and no busy operation; the flag's hook and
        // OnIsBusyChanged re-evaluate it.
        return IsDeleteConfirmationPending && pendingDeleteInstanceId is not null && !IsBusy;
    }

    private void ClearDeleteConfirmation()
    {
        pendingDeleteInstanceId = null;
        IsDeleteConfirmationPending = false;
        DeleteConfirmationMessage = "Select an instance before deleting it from the launcher.";
    }

    private async Task LoadSelectedInstanceDetailsAsync(CancellationToken cancellationToken)
    {
        // With no selection the edit form is reset, the Java choice falls back to the first entry
        // (the automatic one once choices are loaded) and the edit loader list is reloaded for
        // Vanilla, which empties it.
        if (SelectedInstance is null)
        {
            EditInstanceName = string.Empty;
            EditMinecraftVersion = string.Empty;
            EditLoaderType = LoaderType.Vanilla;
            EditLoaderVersion = string.Empty;
            EditDescription = string.Empty;
            SelectedJavaRuntimeOverride = JavaRuntimeChoices.FirstOrDefault();
            await LoadEditLoaderVersionsAsync(null, cancellationToken).ConfigureAwait(true);
            return;
        }

        try
        {
            var instance = await _instanceWorkflowService.GetByIdAsync(SelectedInstance.Id, cancellationToken).ConfigureAwait(true);
            // SelectedInstance is read again after the await because the selection may have
            // changed while the lookup ran.
            if (instance is null || instance.Id != SelectedInstance?.Id)
            {
                // An instance that no longer exists leaves the edit fields as they were, and so
                // does a lookup that ends after another instance was selected.
                return;
            }

            EditInstanceName = instance.Name;
            EditMinecraftVersion = instance.MinecraftVersion;
            EditLoaderType = instance.LoaderType;
            EditLoaderVersion = instance.LoaderVersion ?? string.Empty;
            EditDescription = instance.Description;
            // A runtime id no longer among the choices falls back to the first entry.
            SelectedJavaRuntimeOverride = JavaRuntimeChoices.FirstOrDefault(choice =>
                    choice.RuntimeId == instance.JavaRuntimeId)
                ?? JavaRuntimeChoices.FirstOrDefault();
            // The stored loader version is passed as preferred so it stays selected if the catalog
            // still offers it.
            await LoadEditLoaderVersionsAsync(instance.LoaderVersion, cancellationToken).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not load instance details: " + ex.Message;
        }
    }

    private async Task LoadJavaRuntimeChoicesAsync(CancellationToken cancellationToken)
    {
        // The current choice is captured by id before clearing, because the list is rebuilt with
        // new entry objects.
        var selectedId = SelectedJavaRuntimeOverride?.RuntimeId;
        JavaRuntimeChoices.Clear();
        // The automatic entry is always first, which the FirstOrDefault fallbacks below and in the
        // details load rely on.
        JavaRuntimeChoices.Add(AutomaticJavaChoice);

        var runtimes = await _javaRuntimeRepository.GetAllAsync(cancellationToken).ConfigureAwait(true);
        foreach (var runtime in runtimes)
        {
            JavaRuntimeChoices.Add(new JavaRuntimeChoice(
                runtime.Id,
                runtime.IsDefault ? runtime.Name + " (default)" : runtime.Name,
                runtime.Version + " - " + runtime.JavaPath));
        }

        SelectedJavaRuntimeOverride = JavaRuntimeChoices.FirstOrDefault(choice => choice.RuntimeId == selectedId)
            ?? JavaRuntimeChoices.FirstOrDefault();
    }

    private async Task LoadMinecraftVersionsAsync(CancellationToken cancellationToken)
    {
        IReadOnlyList<MinecraftVersionOption> versions;
        try
        {
            versions = await _versionCatalogService.GetVersionsAsync(includeSnapshots: false, cancellationToken).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The failure is reported in the status line while the form still gets a usable
            // version list.
            versions = FallbackMinecraftVersions;
            StatusMessage = "Using fallback Minecraft versions: " + ex.Message;
        }

        MinecraftVersions.Clear();
        foreach (var version in versions)
        {
            MinecraftVersions.Add(version);
        }

        // The current choice is kept when the list contains it, compared case-insensitively;
        // otherwise the first version is taken, and an empty list leaves it unchanged.
        if (MinecraftVersions.All(version => !version.Id.Equals(NewMinecraftVersion, StringComparison.OrdinalIgnoreCase)))
        {
            NewMinecraftVersion = MinecraftVersions.FirstOrDefault()?.Id ?? NewMinecraftVersion;
        }
    }

    /// <summary>
    /// Binds the shared loader-version logic to the create form's version, loader type, list and
    /// setters.
    /// </summary>
    private Task LoadNewLoaderVersionsAsync(string? preferredVersion, CancellationToken cancellationToken)
    {
        return LoadLoaderVersionsAsync(
            NewMinecraftVersion,
            NewLoaderType,
            NewLoaderVersions,
            preferredVersion,
            version => NewLoaderVersion = version,
            status => NewLoaderVersionStatus = status,
            cancellationToken);
    }

    /// <summary>
    /// Same binding for the edit form.
    /// </summary>
    private Task LoadEditLoaderVersionsAsync(string? preferredVersion, CancellationToken cancellationToken)
    {
        return LoadLoaderVersionsAsync(
            EditMinecraftVersion,
            EditLoaderType,
            EditLoaderVersions,
            preferredVersion,
            version => EditLoaderVersion = version,
            status => EditLoaderVersionStatus = status,
            cancellationToken);
    }

    private async Task LoadLoaderVersionsAsync(
        string? minecraftVersion,
        LoaderType loaderType,
        ObservableCollection<LoaderVersionOption> target,
        string? preferredVersion,
        Action<string> setSelectedVersion,
        Action<string> setStatus,
        CancellationToken cancellationToken)
    {
        // Cleared first so an earlier list for another loader or version never remains while the
        // new one loads. Only the newest load of a list fills it and picks its default.
        target.Clear();
        // Replacing the marker here, even on the early-return paths below, also makes any older
        // load still awaiting for this list drop its result.
        var load = _latestLoaderLoads[target] = new object();

        if (!RequiresLoaderVersion(loaderType))
        {
            setSelectedVersion(string.Empty);
            setStatus(Text("InstanceLoaderVanillaStatus"));
            return;
        }

        if (string.IsNullOrWhiteSpace(minecraftVersion))
        {
            setSelectedVersion(string.Empty);
            setStatus(Text("InstanceLoaderChooseMinecraftVersionStatus"));
            return;
        }

        setStatus(Format("InstanceLoaderLoadingStatusFormat", loaderType, minecraftVersion));

        try
        {
            var versions = await _modLoaderCatalogService
                .GetCompatibleVersionsAsync(minecraftVersion, loaderType, cancellationToken)
                .ConfigureAwait(true);
            // A newer load for this list started during the await, so this result is discarded.
            if (_latestLoaderLoads[target] != load)
            {
                return;
            }

            foreach (var version in versions)
            {
                target.Add(new LoaderVersionOption(version.Version, version.IsStable));
            }

            // Choice order: the preferred version (case-insensitive), then the first stable one,
            // then the first entry. Example: preferred "1.0" absent from ["1.2 beta", "1.1"] with
            // 1.1 stable selects "1.1".
            var selected = target.FirstOrDefault(version =>
                               version.Version.Equals(preferredVersion, StringComparison.OrdinalIgnoreCase))
                           ?? target.FirstOrDefault(version => version.IsStable)
                           ?? target.FirstOrDefault();

            setSelectedVersion(selected?.Version ?? string.Empty);
            setStatus(target.Count == 0
                ? Format("InstanceLoaderNoneFoundStatusFormat", loaderType, minecraftVersion)
                : Format("InstanceLoaderLoadedStatusFormat", target.Count, loaderType));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            if (_latestLoaderLoads[target] != load)
            {
                return;
            }

            // On failure the preferred version is kept as the selection, so a typed or stored
            // version is not lost while the catalog is unreachable.
            setSelectedVersion(preferredVersion ?? string.Empty);
            setStatus(Format("InstanceLoaderLoadFailedStatusFormat", loaderType, ex.Message));
        }
    }

    /// <summary>
    /// Only the Vanilla status is retranslated; other statuses keep their text until the next
    /// loader-version load.
    /// </summary>
    private void OnLanguageChanged(object? sender, EventArgs? e)
    {
        if (NewLoaderType == LoaderType.Vanilla)
        {
            NewLoaderVersionStatus = Text("InstanceLoaderVanillaStatus");
        }

        if (EditLoaderType == LoaderType.Vanilla)
        {
            EditLoaderVersionStatus = Text("InstanceLoaderVanillaStatus");
        }
    }

    private string Text(string key)
    {
        return _localizationService.GetString(key);
    }

    /// <summary>
    /// Formats with the current culture, so numbers in the status texts follow the user's locale.
    /// </summary>
    private string Format(string key, params object?[] values)
    {
        return string.Format(CultureInfo.CurrentCulture, Text(key), values);
    }

    private IReadOnlyList<InstanceSummary> SortInstances(IReadOnlyList<InstanceSummary> instances)
    {
        // A null sort option falls back to the name mode.
        return (SelectedSortOption?.SortMode ?? InstanceSortMode.Name) switch
        {
            InstanceSortMode.RecentlyPlayed => instances
                .OrderByDescending(instance => instance.LastPlayedAt ?? DateTimeOffset.MinValue)
                .ThenBy(instance => instance.Name, StringComparer.OrdinalIgnoreCase)
                .ToList(),
            InstanceSortMode.CreatedDate => instances
                .OrderByDescending(instance => instance.CreatedAt)
                .ThenBy(instance => instance.Name, StringComparer.OrdinalIgnoreCase)
                .ToList(),
            _ => instances
                .OrderByDescending(instance => instance.IsFavorite)
                .ThenBy(instance => instance.Name, StringComparer.OrdinalIgnoreCase)
                .ToList()
        };
    }

    /// <summary>
    /// Every loader type other than Vanilla requires a loader version; the enabled flags and the
    /// can-execute checks both use this rule.
    /// </summary>
    private static bool RequiresLoaderVersion(LoaderType loaderType)
    {
        return loaderType != LoaderType.Vanilla;
    }

    partial void OnSearchTextChanged(string value)
    {
        // Each change starts a reload without awaiting it or passing a cancellation token.
        _ = LoadAsync(CancellationToken.None);
    }

    partial void OnSelectedLoaderFilterChanged(LoaderFilterOption? value)
    {
        _ = LoadAsync(CancellationToken.None);
    }

    partial void OnSelectedSortOptionChanged(InstanceSortOption? value)
    {
        _ = LoadAsync(CancellationToken.None);
    }

    partial void OnSelectedInstanceChanged(InstanceSummary? value)
    {
        // The guard avoids setting the id when it already matches, which keeps this hook and
        // OnSelectedInstanceIdChanged from re-triggering each other.
        if (SelectedInstanceId != value?.Id)
        {
            SelectedInstanceId = value?.Id;
        }

        SelectCommand.NotifyCanExecuteChanged();
        DeleteSelectedConfigurationCommand.NotifyCanExecuteChanged();
        SaveSelectedCommand.NotifyCanExecuteChanged();
        // Any pending delete or change confirmation is dropped, so a confirmation shown for one
        // instance cannot stay visible after another is selected.
        ClearDeleteConfirmation();
        ClearChangeConfirmation();
        _ = LoadSelectedInstanceDetailsAsync(CancellationToken.None);
    }

    partial void OnSelectedInstanceIdChanged(Guid? value)
    {
        if (value is null)
        {
            // A null id clears the selection only if one is still set.
            if (SelectedInstance is not null)
            {
                SelectedInstance = null;
            }

            return;
        }

        if (SelectedInstance?.Id == value)
        {
            return;
        }

        var selectedById = Instances.FirstOrDefault(instance => instance.Id == value);
        // An id not in the current list leaves SelectedInstance unchanged.
        if (selectedById is not null)
        {
            SelectedInstance = selectedById;
        }
    }

    partial void OnNewInstanceNameChanged(string value)
    {
        CreateInstanceCommand.NotifyCanExecuteChanged();
    }

    partial void OnNewMinecraftVersionChanged(string value)
    {
        CreateInstanceCommand.NotifyCanExecuteChanged();
        // The current loader version is passed as preferred, so it stays selected if it is also
        // offered for the new Minecraft version.
        _ = LoadNewLoaderVersionsAsync(NewLoaderVersion, CancellationToken.None);
    }

    partial void OnNewLoaderTypeChanged(LoaderType value)
    {
        OnPropertyChanged(nameof(IsNewLoaderVersionEnabled));
        CreateInstanceCommand.NotifyCanExecuteChanged();
        // Switching to Vanilla empties the list and the version; switching to another loader
        // reloads it, keeping the current version if that loader offers it.
        _ = LoadNewLoaderVersionsAsync(NewLoaderVersion, CancellationToken.None);
    }

    partial void OnNewLoaderVersionChanged(string value)
    {
        CreateInstanceCommand.NotifyCanExecuteChanged();
    }

    partial void OnEditInstanceNameChanged(string value)
    {
        SaveSelectedCommand.NotifyCanExecuteChanged();
    }

    partial void OnEditMinecraftVersionChanged(string value)
    {
        SaveSelectedCommand.NotifyCanExecuteChanged();
        // Same refresh for the edit form, keeping its loader version where still compatible.
        _ = LoadEditLoaderVersionsAsync(EditLoaderVersion, CancellationToken.None);
    }

    partial void OnEditLoaderTypeChanged(LoaderType value)
    {
        OnPropertyChanged(nameof(IsEditLoaderVersionEnabled));
        SaveSelectedCommand.NotifyCanExecuteChanged();
        _ = LoadEditLoaderVersionsAsync(EditLoaderVersion, CancellationToken.None);
    }

    partial void OnEditLoaderVersionChanged(string value)
    {
        SaveSelectedCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Each command's CanExecute is re-evaluated, because most of them check IsBusy.
    /// </summary>
    partial void OnIsBusyChanged(bool value)
    {
        CreateInstanceCommand.NotifyCanExecuteChanged();
        SaveSelectedCommand.NotifyCanExecuteChanged();
        SelectCommand.NotifyCanExecuteChanged();
        DeleteSelectedConfigurationCommand.NotifyCanExecuteChanged();
        ConfirmDeleteSelectedConfigurationCommand.NotifyCanExecuteChanged();
        CancelDeleteSelectedConfigurationCommand.NotifyCanExecuteChanged();
        ConfirmProfileChangeCommand.NotifyCanExecuteChanged();
        CancelProfileChangeCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsDeleteConfirmationPendingChanged(bool value)
    {
        ConfirmDeleteSelectedConfigurationCommand.NotifyCanExecuteChanged();
        CancelDeleteSelectedConfigurationCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsChangeConfirmationPendingChanged(bool value)
    {
        // HasPendingChange depends on this flag but is computed, so it is raised by hand along
        // with the two commands that use it.
        OnPropertyChanged(nameof(HasPendingChange));
        ConfirmProfileChangeCommand.NotifyCanExecuteChanged();
        CancelProfileChangeCommand.NotifyCanExecuteChanged();
    }
}
