/*
 * Backs a page that lists the worlds of the launcher's selected instance and imports, exports and
 * deletes them. RefreshAsync reads the selected instance from the workflow service.
 * RefreshWorldsAsync then loads that instance's worlds into _allWorlds, and ApplyWorldFilter
 * copies the ones matching the search into the bound Worlds collection while trying to keep the
 * same world selected. Import and export run through RunWorldActionAsync, which owns a linked
 * cancellation source that CancelOperation can trigger, shows progress, and reloads the list after
 * success. Delete needs two clicks, and changing the selection clears the pending confirmation.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using NovaLauncher.Application.Interfaces;
using NovaLauncher.Application.Models;
using NovaLauncher.Domain.Entities;

namespace NovaLauncher.App.ViewModels;

public sealed partial class WorldsViewModel : PageViewModelBase
{
    private readonly IInstanceWorkflowService _instanceWorkflowService;
    private readonly IWorldManagerService _worldManagerService;
    /// <summary>
    /// Unfiltered list from the last reload; Worlds holds only the entries that match the search,
    /// and the empty-state texts compare the two.
    /// </summary>
    private readonly List<InstalledWorldViewModel> _allWorlds = [];

    /// <summary>
    /// Snapshot taken by RefreshAsync; while it is null, CanUseWorldActions disables import, export
    /// and delete.
    /// </summary>
    private MinecraftInstance? _selectedInstance;
    /// <summary>
    /// Source for the running import or export; BeginOperation sets it and EndOperation clears it,
    /// and being non-null is what enables the Cancel command.
    /// </summary>
    private CancellationTokenSource? _activeOperationCancellation;
    /// <summary>
    /// Cached first load, returned to every later EnsureInitializedAsync call so the page loads
    /// once unless that load failed or was canceled.
    /// </summary>
    private Task? _initializationTask;
    /// <summary>
    /// Handed from EnsureInitializedAsync to RefreshAsync, which reads and clears it before its
    /// first await, so only the initial refresh sees true.
    /// </summary>
    private bool _isInitializing;

    [ObservableProperty]
    private InstalledWorldViewModel? selectedWorld;

    [ObservableProperty]
    private string selectedInstanceName = Localize("No instance selected", "Chưa chọn hồ sơ");

    [ObservableProperty]
    private string selectedInstanceDetails = Localize("Select an instance before managing worlds.", "Chọn hồ sơ trước khi quản lý thế giới.");

    [ObservableProperty]
    private string importArchivePath = string.Empty;

    [ObservableProperty]
    private string worldSearchQuery = string.Empty;

    [ObservableProperty]
    private string statusMessage = Localize("Select an instance before managing worlds.", "Chọn hồ sơ trước khi quản lý thế giới.");

    [ObservableProperty]
    private string progressMessage = Localize("Idle", "Đang chờ");

    [ObservableProperty]
    private double progressPercent;

    [ObservableProperty]
    private bool isInstallProgressVisible;

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private bool isDeleteConfirmationPending;

    public WorldsViewModel(
        IInstanceWorkflowService instanceWorkflowService,
        IWorldManagerService worldManagerService)
        : base("Worlds", "Import, export, and remove local Minecraft worlds for the selected instance.")
    {
        _instanceWorkflowService = instanceWorkflowService;
        _worldManagerService = worldManagerService;
    }

    public ObservableCollection<InstalledWorldViewModel> Worlds { get; } = [];

    public Task EnsureInitializedAsync(CancellationToken cancellationToken = default)
    {
        // A faulted or canceled first load is dropped so the next call starts a fresh refresh,
        // while a completed one is kept and no reload happens.
        if (_initializationTask is { IsCanceled: true } or { IsFaulted: true })
        {
            _initializationTask = null;
        }

        // True only when a new refresh is about to start, so reusing the cached task never marks a
        // later Refresh command run as initialization.
        _isInitializing = _initializationTask is null;
        return _initializationTask ??= RefreshAsync(cancellationToken);
    }

    /// <summary>
    /// Checks run in order: an instance with no worlds at all comes first, and the no-match wording
    /// appears only when a search is active and filters out every world.
    /// </summary>
    public string EmptyWorldsTitle =>
        _allWorlds.Count == 0 ? Localize("No worlds found", "Chưa có thế giới") :
        HasWorldSearchQuery && Worlds.Count == 0 ? Localize("No matching worlds", "Không có thế giới phù hợp") :
        Localize("Installed worlds", "Thế giới đã cài");

    public string EmptyWorldsMessage =>
        _allWorlds.Count == 0 ? Localize("Import a world zip or play this instance to create saves.", "Nhập tệp zip thế giới hoặc chơi hồ sơ này để tạo thư mục lưu.") :
        HasWorldSearchQuery && Worlds.Count == 0 ? string.Format(CultureInfo.CurrentCulture, Localize("No installed world matches \"{0}\".", "Không có thế giới nào khớp với \"{0}\"."), WorldSearchQuery.Trim()) :
        Localize("Select a world to export or remove it.", "Chọn thế giới để xuất hoặc xóa.");

    /// <summary>
    /// For example, with 10 worlds and a search that matches 3, the English text is "Showing 3 of
    /// 10 world(s)."
    /// </summary>
    public string WorldSearchSummary => _allWorlds.Count == 0
        ? Localize("No worlds in the selected instance.", "Hồ sơ đang chọn chưa có thế giới.")
        : HasWorldSearchQuery
            ? string.Format(CultureInfo.CurrentCulture, Localize("Showing {0:N0} of {1:N0} world(s).", "Đang hiển thị {0:N0}/{1:N0} thế giới."), Worlds.Count, _allWorlds.Count)
            : string.Format(CultureInfo.CurrentCulture, Localize("{0:N0} world(s).", "{0:N0} thế giới."), _allWorlds.Count);

    public string DeleteButtonText => IsDeleteConfirmationPending
        ? Localize("Confirm Delete", "Xác nhận xóa")
        : Localize("Delete", "Xóa");

    /// <summary>
    /// Also gates the Refresh command, so a reload cannot start while another operation is busy.
    /// </summary>
    public bool CanBrowseImport => !IsBusy;

    public bool CanImport => CanUseWorldActions && !string.IsNullOrWhiteSpace(ImportArchivePath);

    public bool CanExportSelected => CanUseWorldActions && SelectedWorld is not null;

    public bool CanDeleteSelected => CanUseWorldActions && SelectedWorld is not null;

    public bool CanCancelOperation => _activeOperationCancellation is not null;

    /// <summary>
    /// Shared by import, export and delete, which all need an idle page and a loaded instance.
    /// </summary>
    private bool CanUseWorldActions => !IsBusy && _selectedInstance is not null;

    private bool HasWorldSearchQuery => !string.IsNullOrWhiteSpace(WorldSearchQuery);

    [RelayCommand(CanExecute = nameof(CanBrowseImport))]
    private async Task RefreshAsync(CancellationToken cancellationToken)
    {
        // Only the first load passes its failure on, so that EnsureInitializedAsync retries it.
        var isInitialization = _isInitializing;
        _isInitializing = false;
        IsBusy = true;
        try
        {
            // Awaits resume on the calling context, so the bound properties are still set from the
            // UI thread.
            // The instance is stored before the reload, which reads it.
            _selectedInstance = await _instanceWorkflowService.GetSelectedAsync(cancellationToken).ConfigureAwait(true);
            await RefreshWorldsAsync(cancellationToken).ConfigureAwait(true);
            ApplySelectedInstanceState();
        }
        catch (Exception exception)
        {
            StatusMessage = "Could not refresh worlds: " + exception.Message;
            if (isInitialization)
            {
                // Rethrowing faults the cached initialization task, which EnsureInitializedAsync
                // then discards so it can retry.
                throw;
            }
        }
        finally
        {
            IsBusy = false;
            // Runs after both success and failure so buttons re-enable even when the refresh
            // throws.
            NotifyCommandStateChanged();
        }
    }

    [RelayCommand(CanExecute = nameof(CanBrowseImport))]
    private void BrowseImport()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Select world zip",
            Filter = "Minecraft world zip (*.zip)|*.zip|All files (*.*)|*.*",
            CheckFileExists = true,
            Multiselect = false,
        };

        if (dialog.ShowDialog() == true)
        {
            // Setting the path raises OnImportArchivePathChanged, which is what enables the Import
            // command.
            ImportArchivePath = dialog.FileName;
        }
    }

    [RelayCommand(CanExecute = nameof(CanImport))]
    private async Task ImportAsync(CancellationToken cancellationToken)
    {
        // The command can still be invoked when no instance is loaded, so this returns without
        // doing anything.
        if (_selectedInstance is null)
        {
            return;
        }

        await RunWorldActionAsync(
            async (progress, operationToken) =>
            {
                // The path is cleared only after a successful import, so a failed or canceled
                // import keeps it for a retry.
                var result = await _worldManagerService
                    .ImportWorldArchiveAsync(_selectedInstance, ImportArchivePath, progress, operationToken)
                    .ConfigureAwait(true);
                StatusMessage = $"Imported world {result.World.FolderName} ({result.FileCount:N0} file(s)).";
                ImportArchivePath = string.Empty;
            },
            cancellationToken,
            "Preparing world import...",
            "World import canceled.",
            "World import failed").ConfigureAwait(true);
    }

    [RelayCommand(CanExecute = nameof(CanExportSelected))]
    private async Task ExportSelectedAsync(CancellationToken cancellationToken)
    {
        if (_selectedInstance is null || SelectedWorld is null)
        {
            return;
        }

        // A world in folder "Survival" gets "Survival.zip" as the proposed file name.
        var suggestedFileName = SelectedWorld.FolderName + ".zip";
        var dialog = new SaveFileDialog
        {
            Title = "Export world zip",
            Filter = "Minecraft world zip (*.zip)|*.zip|All files (*.*)|*.*",
            FileName = suggestedFileName,
            AddExtension = true,
            DefaultExt = ".zip",
            OverwritePrompt = true,
        };

        // Closing the dialog returns before any busy state or cancellation source is created.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // Captured before the action, so the export and its message use this world even if the
        // reload changes SelectedWorld.
        var folderName = SelectedWorld.FolderName;
        await RunWorldActionAsync(
            async (progress, operationToken) =>
            {
                var result = await _worldManagerService
                    .ExportWorldAsync(_selectedInstance, folderName, dialog.FileName, progress, operationToken)
                    .ConfigureAwait(true);
                StatusMessage = $"Exported {folderName}: {result.FileCount:N0} file(s).";
            },
            cancellationToken,
            "Preparing world export...",
            "World export canceled.",
            "World export failed").ConfigureAwait(true);
    }

    [RelayCommand(CanExecute = nameof(CanDeleteSelected))]
    private async Task DeleteSelectedAsync(CancellationToken cancellationToken)
    {
        if (_selectedInstance is null || SelectedWorld is null)
        {
            return;
        }

        // The first click only arms the confirmation and changes the button text; the second click
        // performs the delete.
        if (!IsDeleteConfirmationPending)
        {
            IsDeleteConfirmationPending = true;
            StatusMessage = "Click Confirm Delete to remove world " + SelectedWorld.FolderName + ".";
            return;
        }

        var folderName = SelectedWorld.FolderName;
        // Delete does not use RunWorldActionAsync, so no linked source is created: Cancel stays
        // disabled, no progress bar is shown, and only the command's own token can stop it.
        IsBusy = true;
        try
        {
            await _worldManagerService.DeleteWorldAsync(_selectedInstance, folderName, cancellationToken).ConfigureAwait(true);
            StatusMessage = "Deleted world " + folderName + ".";
            IsDeleteConfirmationPending = false;
            // The reload runs inside the same try, so an error while listing worlds is reported
            // with the delete-failure prefix.
            await RefreshWorldsAsync(cancellationToken).ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            StatusMessage = "World delete failed: " + exception.Message;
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
        // Cancels only the linked operation source; the command's own token is unaffected.
        _activeOperationCancellation?.Cancel();
        StatusMessage = "Cancel requested...";
        ProgressMessage = StatusMessage;
    }

    private async Task RunWorldActionAsync(
        Func<IProgress<InstallProgress>, CancellationToken, Task> action,
        CancellationToken cancellationToken,
        string preparingMessage,
        string canceledMessage,
        string failurePrefix)
    {
        // Linked to the command's token, so the action stops either when that token is canceled or
        // when CancelOperation is used.
        var operation = BeginOperation(cancellationToken);
        IsBusy = true;
        IsInstallProgressVisible = true;
        ProgressPercent = 0;
        ProgressMessage = preparingMessage;
        try
        {
            // Progress<T> captures the current synchronization context when it is created, so
            // ReportProgress callbacks run on the UI thread.
            var progress = new Progress<InstallProgress>(ReportProgress);
            await action(progress, operation.Token).ConfigureAwait(true);
            ProgressPercent = 100;
            // Repeats the status text the action set inside its lambda, such as the imported file
            // count.
            ProgressMessage = StatusMessage;
            IsDeleteConfirmationPending = false;
            // The action is done, so its operation ends before the reload, which runs on the
            // command's token: Cancel is disabled and the action's status message stays.
            EndOperation(operation);
            NotifyCommandStateChanged();
            // An exception from this reload is caught below like an action failure and replaces
            // the success message.
            await RefreshWorldsAsync(cancellationToken).ConfigureAwait(true);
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
            // On success this second call finds the field already null and only disposes the
            // source again.
            EndOperation(operation);
            IsInstallProgressVisible = false;
            IsBusy = false;
            NotifyCommandStateChanged();
        }
    }

    private async Task RefreshWorldsAsync(CancellationToken cancellationToken)
    {
        // Captured before the lists are cleared so the same world can be selected again after the
        // reload.
        var previousFolderName = SelectedWorld?.FolderName;
        _allWorlds.Clear();
        Worlds.Clear();
        // The computed empty-state texts are not raised automatically, so they are notified by
        // hand here.
        if (_selectedInstance is null)
        {
            SelectedWorld = null;
            OnPropertyChanged(nameof(EmptyWorldsTitle));
            OnPropertyChanged(nameof(EmptyWorldsMessage));
            OnPropertyChanged(nameof(WorldSearchSummary));
            return;
        }

        var worlds = await _worldManagerService
            .GetWorldsAsync(_selectedInstance, cancellationToken)
            .ConfigureAwait(true);
        foreach (var world in worlds)
        {
            _allWorlds.Add(InstalledWorldViewModel.From(world));
        }

        ApplyWorldFilter(previousFolderName);
    }

    private void ApplyWorldFilter(string? preferredFolderName = null)
    {
        // The preferred name wins over the current selection. The name match ignores case; if that
        // world is gone or filtered out, the first visible world is chosen, or null when Worlds is
        // empty.
        var folderName = preferredFolderName ?? SelectedWorld?.FolderName;
        Worlds.Clear();
        foreach (var world in _allWorlds.Where(MatchesWorldSearch))
        {
            Worlds.Add(world);
        }

        SelectedWorld = Worlds.FirstOrDefault(world =>
            world.FolderName.Equals(folderName, StringComparison.OrdinalIgnoreCase)) ?? Worlds.FirstOrDefault();
        OnPropertyChanged(nameof(EmptyWorldsTitle));
        OnPropertyChanged(nameof(EmptyWorldsMessage));
        OnPropertyChanged(nameof(WorldSearchSummary));
        NotifyCommandStateChanged();
    }

    private bool MatchesWorldSearch(InstalledWorldViewModel world)
    {
        // Splitting on spaces gives AND across tokens and OR across fields: "snow hard" matches a
        // world whose name contains "Snow" and whose detail contains "hard". A blank query yields
        // no tokens and matches everything.
        var tokens = WorldSearchQuery.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return tokens.Length == 0 || tokens.All(token => WorldContainsToken(world, token));
    }

    /// <summary>
    /// The last-modified time is formatted with the current culture's short date and time pattern,
    /// so typing part of a date can match it.
    /// </summary>
    private static bool WorldContainsToken(InstalledWorldViewModel world, string token) =>
        ContainsToken(world.DisplayName, token) ||
        ContainsToken(world.Name, token) ||
        ContainsToken(world.FolderName, token) ||
        ContainsToken(world.DirectoryPath, token) ||
        ContainsToken(world.Detail, token) ||
        ContainsToken(world.Status, token) ||
        ContainsToken(world.LastModifiedAt.ToString("g", CultureInfo.CurrentCulture), token);

    private void ApplySelectedInstanceState()
    {
        if (_selectedInstance is null)
        {
            SelectedInstanceName = Localize("No instance selected", "Chưa chọn hồ sơ");
            SelectedInstanceDetails = Localize("Select an instance before managing worlds.", "Chọn hồ sơ trước khi quản lý thế giới.");
            StatusMessage = SelectedInstanceDetails;
        }
        else
        {
            SelectedInstanceName = _selectedInstance.Name;
            SelectedInstanceDetails = $"{_selectedInstance.MinecraftVersion} - {_selectedInstance.LoaderType}";
            StatusMessage = Localize($"{_allWorlds.Count} world(s) found for {_selectedInstance.Name}.", $"Đã tìm thấy {_allWorlds.Count} thế giới cho {_selectedInstance.Name}.");
        }

        NotifyCommandStateChanged();
    }

    private void ReportProgress(InstallProgress progress)
    {
        // A total of zero or less is treated as 1 to avoid dividing by zero. Adding 1 shows the
        // step in progress: 2 of 5 completed displays 3/5 at 60%. Min caps it, so 5 of 5 completed
        // stays at 5/5 and 100%.
        var totalSteps = progress.TotalSteps <= 0 ? 1 : progress.TotalSteps;
        var displaySteps = Math.Min(progress.CompletedSteps + 1, totalSteps);
        ProgressPercent = Math.Clamp((displaySteps * 100d) / totalSteps, 0, 100);
        ProgressMessage = progress.FileName is null
            ? $"{progress.Stage} ({displaySteps}/{totalSteps})"
            : $"{progress.Stage}: {progress.FileName} ({displaySteps}/{totalSteps})";
    }

    private CancellationTokenSource BeginOperation(CancellationToken cancellationToken)
    {
        // Any source still left from an earlier operation is disposed before it is replaced.
        _activeOperationCancellation?.Dispose();
        _activeOperationCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        return _activeOperationCancellation;
    }

    private void EndOperation(CancellationTokenSource operation)
    {
        // The field is cleared only if it still holds this source, so ending an old operation
        // never drops a newer one.
        if (ReferenceEquals(_activeOperationCancellation, operation))
        {
            _activeOperationCancellation = null;
        }

        operation.Dispose();
    }

    /// <summary>
    /// The generated commands do not re-query CanExecute on their own, and the Can* properties are
    /// computed, so both need explicit notifications.
    /// </summary>
    private void NotifyCommandStateChanged()
    {
        RefreshCommand.NotifyCanExecuteChanged();
        BrowseImportCommand.NotifyCanExecuteChanged();
        ImportCommand.NotifyCanExecuteChanged();
        ExportSelectedCommand.NotifyCanExecuteChanged();
        DeleteSelectedCommand.NotifyCanExecuteChanged();
        CancelOperationCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanBrowseImport));
        OnPropertyChanged(nameof(CanImport));
        OnPropertyChanged(nameof(CanExportSelected));
        OnPropertyChanged(nameof(CanDeleteSelected));
        OnPropertyChanged(nameof(CanCancelOperation));
    }

    private static bool ContainsToken(string? value, string token) =>
        !string.IsNullOrWhiteSpace(value) && value.Contains(token, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Any selection change disarms a pending delete, so a confirmation can never apply to a
    /// different world.
    /// </summary>
    partial void OnSelectedWorldChanged(InstalledWorldViewModel? value)
    {
        IsDeleteConfirmationPending = false;
        ExportSelectedCommand.NotifyCanExecuteChanged();
        DeleteSelectedCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanExportSelected));
        OnPropertyChanged(nameof(CanDeleteSelected));
    }

    partial void OnImportArchivePathChanged(string value)
    {
        ImportCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanImport));
    }

    /// <summary>
    /// Re-filters on each keystroke, keeping the current world selected while it still matches.
    /// </summary>
    partial void OnWorldSearchQueryChanged(string value) =>
        ApplyWorldFilter(SelectedWorld?.FolderName);

    partial void OnIsBusyChanged(bool value) =>
        NotifyCommandStateChanged();

    partial void OnIsDeleteConfirmationPendingChanged(bool value) =>
        OnPropertyChanged(nameof(DeleteButtonText));
}
