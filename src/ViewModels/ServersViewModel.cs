/*
 * Backs a multiplayer server page: it loads the saved server profiles for the currently selected
 * Minecraft instance, keeps a search-filtered copy for display, and edits, saves, favorites,
 * deletes, pings and launches them through the injected services. Data flows from the profile
 * service into `_allServers`, which is filtered into `Servers`; most mutating commands end by
 * reloading that list and reselecting the affected server by id. Every command sets `IsBusy` for
 * its duration and calls `NotifyCommandStateChanged` in `finally`, so buttons and the `Can*`
 * properties are recomputed after success or failure. `EnsureInitializedAsync` should be called
 * before use so that the instance and list are loaded once.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using NovaLauncher.Application.Interfaces;
using NovaLauncher.Application.Models;
using NovaLauncher.Domain.Entities;
using CommunityToolkit.Mvvm.Input;

namespace NovaLauncher.App.ViewModels;

public sealed partial class ServersViewModel : PageViewModelBase
{
    private readonly IInstanceWorkflowService _instanceWorkflowService;
    private readonly IServerProfileService _serverProfileService;
    private readonly IPlayWorkflowService _playWorkflowService;
    /// <summary>
    /// Unfiltered master list from the last reload; `Servers` holds the same view-model objects, so
    /// status updates applied here also show in the filtered list.
    /// </summary>
    private readonly List<ServerProfileViewModel> _allServers = [];
    /// <summary>
    /// Null when no instance is selected; then servers are listed globally, and sync, import and
    /// launch are disabled.
    /// </summary>
    private MinecraftInstance? _selectedInstance;
    /// <summary>
    /// Cached first load, shared by every caller of `EnsureInitializedAsync` until it is canceled
    /// or faults.
    /// </summary>
    private Task? _initializationTask;
    /// <summary>
    /// Handshake flag read once by `RefreshAsync` to tell the initial load apart from a user
    /// refresh.
    /// </summary>
    private bool _isInitializing;

    public ServersViewModel(
        IInstanceWorkflowService instanceWorkflowService,
        IServerProfileService serverProfileService,
        IPlayWorkflowService playWorkflowService)
        : base("Servers", "Manage multiplayer servers and sync them into the selected Minecraft instance.")
    {
        _instanceWorkflowService = instanceWorkflowService;
        _serverProfileService = serverProfileService;
        _playWorkflowService = playWorkflowService;
    }

    /// <summary>
    /// Filtered list the view binds to; it is rebuilt by `ApplyServerFilter` and never edited
    /// elsewhere except being cleared during a reload.
    /// </summary>
    public ObservableCollection<ServerProfileViewModel> Servers { get; } = [];

    [ObservableProperty]
    private ServerProfileViewModel? selectedServer;

    [ObservableProperty]
    private string selectedInstanceName = Localize("No instance selected", "Chưa chọn hồ sơ");

    [ObservableProperty]
    private string selectedInstanceDetails = Localize("Select an instance before syncing servers.dat.", "Chọn hồ sơ trước khi đồng bộ servers.dat.");

    [ObservableProperty]
    private string serverName = string.Empty;

    [ObservableProperty]
    private string serverAddress = string.Empty;

    [ObservableProperty]
    private string serverPortText = "25565";

    [ObservableProperty]
    private bool isGlobalServer;

    [ObservableProperty]
    private bool isFavorite;

    [ObservableProperty]
    private string serverSearchQuery = string.Empty;

    [ObservableProperty]
    private string statusMessage = Localize("Select an instance before syncing servers.", "Chọn hồ sơ trước khi đồng bộ máy chủ.");

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private bool isDeleteConfirmationPending;

    public Task EnsureInitializedAsync(CancellationToken cancellationToken = default)
    {
        // A failed or canceled load is discarded so the next call starts a fresh attempt instead
        // of returning the same broken task.
        if (_initializationTask is { IsCanceled: true } or { IsFaulted: true })
        {
            _initializationTask = null;
        }

        // The flag is true only when a new load is about to start; `RefreshAsync` reads it before
        // its first await, so it applies to exactly this call.
        _isInitializing = _initializationTask is null;
        return _initializationTask ??= RefreshAsync(cancellationToken);
    }

    /// <summary>
    /// Three cases: nothing saved at all, a search that hides every saved server, or the normal
    /// heading.
    /// </summary>
    public string EmptyServersTitle => _allServers.Count == 0
        ? Localize("No servers saved", "Chưa lưu máy chủ")
        : HasServerSearchQuery && Servers.Count == 0
            ? Localize("No matching servers", "Không có máy chủ phù hợp")
            : Localize("Saved servers", "Máy chủ đã lưu");

    public string EmptyServersMessage => _allServers.Count == 0
        ? Localize(
            "Add a multiplayer server, import servers.dat, or sync saved servers to the selected instance.",
            "Thêm máy chủ multiplayer, nhập servers.dat, hoặc đồng bộ máy chủ đã lưu vào hồ sơ đang chọn.")
        : HasServerSearchQuery && Servers.Count == 0
            ? string.Format(
                CultureInfo.CurrentCulture,
                Localize("No saved server matches \"{0}\".", "Không có máy chủ đã lưu nào khớp với \"{0}\"."),
                ServerSearchQuery.Trim())
            : Localize(
                "Select a server to edit, favorite, remove, or sync it with the selected instance.",
                "Chọn máy chủ để sửa, đánh dấu yêu thích, xóa hoặc đồng bộ với hồ sơ đang chọn.");

    /// <summary>
    /// Example: with 10 saved servers and a query that leaves 3, this reads "Showing 3 of 10 saved
    /// server(s)."; with no query it reads "10 saved server(s)."
    /// </summary>
    public string ServerSearchSummary => _allServers.Count == 0
        ? Localize("No saved servers available.", "Chưa có máy chủ đã lưu.")
        : !HasServerSearchQuery
            ? string.Format(CultureInfo.CurrentCulture, Localize("{0:N0} saved server(s).", "{0:N0} máy chủ đã lưu."), _allServers.Count)
            : string.Format(
                CultureInfo.CurrentCulture,
                Localize("Showing {0:N0} of {1:N0} saved server(s).", "Đang hiển thị {0:N0}/{1:N0} máy chủ đã lưu."),
                Servers.Count,
                _allServers.Count);

    public string DeleteButtonText => IsDeleteConfirmationPending
        ? Localize("Confirm Delete", "Xác nhận xóa")
        : Localize("Delete", "Xóa");

    /// <summary>
    /// Save needs a non-blank name and address and a port that parses into the 1 to 65535 range; it
    /// is re-raised from the name, address and port change handlers.
    /// </summary>
    public bool CanSave => !IsBusy
        && !string.IsNullOrWhiteSpace(ServerName)
        && !string.IsNullOrWhiteSpace(ServerAddress)
        && TryGetPort(out _);

    public bool CanClearForm => !IsBusy;

    public bool CanToggleFavorite => !IsBusy && SelectedServer is not null;

    public bool CanDeleteSelected => !IsBusy && SelectedServer is not null;

    public bool CanPingSelected => !IsBusy && SelectedServer is not null;

    public bool CanPingAll => !IsBusy && _allServers.Count > 0;

    public bool CanLaunchSelected => !IsBusy && _selectedInstance is not null && SelectedServer is not null;

    public bool CanSyncInstance => !IsBusy && _selectedInstance is not null;

    public bool CanImportInstance => !IsBusy && _selectedInstance is not null;

    private bool HasServerSearchQuery => !string.IsNullOrWhiteSpace(ServerSearchQuery);

    [RelayCommand(CanExecute = nameof(CanSyncInstance))]
    private async Task SyncInstanceAsync(CancellationToken cancellationToken)
    {
        // Guards against a direct call while no instance is selected, since `CanExecute` is only
        // checked by the command binding.
        if (_selectedInstance is null)
        {
            return;
        }

        IsBusy = true;
        try
        {
            // Resuming on the captured context keeps the status and command updates on the UI
            // thread.
            var result = await _serverProfileService.SyncInstanceServersAsync(_selectedInstance, cancellationToken)
                .ConfigureAwait(true);
            StatusMessage = $"Synced {result.SyncedCount:N0} server(s) to {result.ServersDatPath}.";
        }
        catch (Exception exception)
        {
            StatusMessage = "Server sync failed: " + exception.Message;
        }
        finally
        {
            IsBusy = false;
            NotifyCommandStateChanged();
        }
    }

    [RelayCommand(CanExecute = nameof(CanImportInstance))]
    private async Task ImportInstanceAsync(CancellationToken cancellationToken)
    {
        if (_selectedInstance is null)
        {
            return;
        }

        IsBusy = true;
        try
        {
            var result = await _serverProfileService.ImportFromInstanceAsync(_selectedInstance, cancellationToken)
                .ConfigureAwait(true);
            StatusMessage = $"Imported {result.ImportedCount:N0} server(s), skipped {result.SkippedCount:N0} duplicate(s).";
            // The import can add profiles, so the list is reloaded afterwards; a reload failure is
            // reported as an import failure.
            await RefreshServersAsync(cancellationToken).ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            StatusMessage = "Server import failed: " + exception.Message;
        }
        finally
        {
            IsBusy = false;
            NotifyCommandStateChanged();
        }
    }

    /// <summary>
    /// Uses `CanClearForm`, which is simply `!IsBusy`, as its guard.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanClearForm))]
    private async Task RefreshAsync(CancellationToken cancellationToken)
    {
        // Only the first load passes its failure on, so that EnsureInitializedAsync retries it.
        var isInitialization = _isInitializing;
        _isInitializing = false;
        IsBusy = true;
        try
        {
            // The instance is fetched first because the server query and the instance-state labels
            // both depend on it.
            _selectedInstance = await _instanceWorkflowService.GetSelectedAsync(cancellationToken).ConfigureAwait(true);
            await RefreshServersAsync(cancellationToken).ConfigureAwait(true);
            // This runs after the reload so the status message can report the new server count.
            ApplySelectedInstanceState();
        }
        catch (Exception exception)
        {
            StatusMessage = "Could not refresh servers: " + exception.Message;
            // Later refreshes only show the error; the initial one rethrows so its cached task
            // faults and can be retried.
            if (isInitialization)
            {
                throw;
            }
        }
        finally
        {
            IsBusy = false;
            NotifyCommandStateChanged();
        }
    }

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync(CancellationToken cancellationToken)
    {
        IsBusy = true;
        try
        {
            // Checked again because the command can run without its `CanExecute` guard; "70000"
            // parses but fails the range check.
            if (!TryGetPort(out var port))
            {
                StatusMessage = "Server port must be between 1 and 65535.";
                return;
            }

            // A null `SelectedServer` id makes this a new profile; otherwise the selected one is
            // updated.
            var result = await _serverProfileService.SaveAsync(
                    new ServerProfileSaveRequest(
                        SelectedServer?.Id,
                        ServerName,
                        ServerAddress,
                        port,
                        IsGlobalServer || _selectedInstance is null ? null : _selectedInstance.Id,
                        IsFavorite),
                    cancellationToken)
                .ConfigureAwait(true);

            StatusMessage = $"Saved server {result.Name} ({result.Endpoint}).";
            await RefreshServersAsync(cancellationToken).ConfigureAwait(true);
            // Reselects the saved server by id so the form keeps showing it; this is null if the
            // current search hides it.
            SelectedServer = Servers.FirstOrDefault(server => server.Id == result.Id);
        }
        catch (Exception exception)
        {
            StatusMessage = "Could not save server: " + exception.Message;
        }
        finally
        {
            IsBusy = false;
            NotifyCommandStateChanged();
        }
    }

    [RelayCommand(CanExecute = nameof(CanClearForm))]
    private void ClearForm()
    {
        SelectedServer = null;
        ServerName = string.Empty;
        ServerAddress = string.Empty;
        ServerPortText = "25565";
        // New servers default to global when no instance is selected, and to instance-scoped
        // otherwise.
        IsGlobalServer = _selectedInstance is null;
        IsFavorite = false;
        IsDeleteConfirmationPending = false;
        StatusMessage = "Ready to add a new server.";
        // Setting `SelectedServer` to null already notifies, but the call here also covers the
        // case where it was already null.
        NotifyCommandStateChanged();
    }

    [RelayCommand(CanExecute = nameof(CanToggleFavorite))]
    private async Task ToggleFavoriteAsync(CancellationToken cancellationToken)
    {
        if (SelectedServer is null)
        {
            return;
        }

        IsBusy = true;
        try
        {
            var result = await _serverProfileService.ToggleFavoriteAsync(SelectedServer.Id, cancellationToken).ConfigureAwait(true);
            StatusMessage = result.IsFavorite
                ? $"Marked {result.Name} as favorite."
                : $"Removed favorite from {result.Name}.";
            await RefreshServersAsync(cancellationToken).ConfigureAwait(true);
            // Looked up in the rebuilt list, because the reload replaced every view-model object.
            SelectedServer = Servers.FirstOrDefault(server => server.Id == result.Id);
        }
        catch (Exception exception)
        {
            StatusMessage = "Could not update favorite: " + exception.Message;
        }
        finally
        {
            IsBusy = false;
            NotifyCommandStateChanged();
        }
    }

    [RelayCommand(CanExecute = nameof(CanPingSelected))]
    private async Task PingSelectedAsync(CancellationToken cancellationToken)
    {
        if (SelectedServer is null)
        {
            return;
        }

        IsBusy = true;
        try
        {
            // The name was captured before the await because the filtering that `ApplyStatus` does
            // may clear the selection.
            var serverName = SelectedServer.Name;
            StatusMessage = $"Pinging {serverName}...";
            // A three-second timeout for the single-server ping, the same as the one
            // `PingAllAsync` uses.
            var result = await _serverProfileService.PingAsync(
                    SelectedServer.Id,
                    TimeSpan.FromSeconds(3),
                    cancellationToken)
                .ConfigureAwait(true);
            ApplyStatus(result);
            // The name was read before the await because a re-filter in ApplyStatus may set
            // SelectedServer to null when the server no longer matches the search.
            StatusMessage = FormatPingStatus(serverName, result.Status);
        }
        catch (Exception exception)
        {
            StatusMessage = "Server ping failed: " + exception.Message;
        }
        finally
        {
            IsBusy = false;
            NotifyCommandStateChanged();
        }
    }

    [RelayCommand(CanExecute = nameof(CanLaunchSelected))]
    private async Task LaunchSelectedAsync(CancellationToken cancellationToken)
    {
        if (_selectedInstance is null || SelectedServer is null)
        {
            return;
        }

        IsBusy = true;
        try
        {
            // A local copy keeps the final message tied to the server that was launched, even if
            // the selection changes during the await.
            var server = SelectedServer;
            StatusMessage = $"Launching {_selectedInstance.Name} into {server.Endpoint}...";
            // `Progress<T>` posts reports to the context captured when it is constructed, so stage
            // updates come back on the UI thread.
            var progress = new Progress<LaunchProgress>(value => StatusMessage = value.Stage + ": " + value.Message);
            await _playWorkflowService.LaunchSelectedAsync(
                    progress,
                    new MinecraftLaunchOptions("quickPlay/torbeto.json", server.Endpoint),
                    cancellationToken)
                .ConfigureAwait(true);
            StatusMessage = $"Minecraft is launching into {server.Name} ({server.Endpoint}).";
        }
        catch (Exception exception)
        {
            StatusMessage = "Server launch failed: " + exception.Message;
        }
        finally
        {
            IsBusy = false;
            NotifyCommandStateChanged();
        }
    }

    [RelayCommand(CanExecute = nameof(CanPingAll))]
    private async Task PingAllAsync(CancellationToken cancellationToken)
    {
        IsBusy = true;
        try
        {
            StatusMessage = $"Pinging {_allServers.Count:N0} server(s)...";
            // Uses the same instance scope and flag as `RefreshServersAsync`, so the results
            // correspond to the listed servers.
            var results = await _serverProfileService.PingAllAsync(
                    _selectedInstance?.Id,
                    true,
                    TimeSpan.FromSeconds(3),
                    cancellationToken)
                .ConfigureAwait(true);
            // Each result patches its matching view model and, if a search is active, re-filters
            // the list.
            foreach (var result in results)
            {
                ApplyStatus(result);
            }

            // Example: 5 results with 3 online gives "3/5 server(s) online."
            var onlineCount = results.Count(result => result.Status.IsOnline);
            StatusMessage = $"{onlineCount:N0}/{results.Count:N0} server(s) online.";
        }
        catch (Exception exception)
        {
            StatusMessage = "Server ping failed: " + exception.Message;
        }
        finally
        {
            IsBusy = false;
            NotifyCommandStateChanged();
        }
    }

    [RelayCommand(CanExecute = nameof(CanDeleteSelected))]
    private async Task DeleteSelectedAsync(CancellationToken cancellationToken)
    {
        if (SelectedServer is null)
        {
            return;
        }

        // The first click only arms the confirmation, and the next click deletes; changing the
        // selection disarms it through `OnSelectedServerChanged`.
        if (!IsDeleteConfirmationPending)
        {
            IsDeleteConfirmationPending = true;
            StatusMessage = $"Click Confirm Delete to remove server {SelectedServer.Name}.";
            return;
        }

        // The name is captured because the selection and form are cleared before the final message
        // is written.
        var serverNameToDelete = SelectedServer.Name;
        IsBusy = true;
        try
        {
            await _serverProfileService.DeleteAsync(SelectedServer.Id, cancellationToken).ConfigureAwait(true);
            SelectedServer = null;
            // `ClearForm` writes its own status message, which the next line replaces.
            ClearForm();
            StatusMessage = "Deleted server " + serverNameToDelete + ".";
            await RefreshServersAsync(cancellationToken).ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            StatusMessage = "Server delete failed: " + exception.Message;
        }
        finally
        {
            IsBusy = false;
            NotifyCommandStateChanged();
        }
    }

    private async Task RefreshServersAsync(CancellationToken cancellationToken)
    {
        // The selection id is captured before the lists are cleared so that the same server can be
        // reselected after the reload.
        var previousServerId = SelectedServer?.Id;
        _allServers.Clear();
        Servers.Clear();
        // If this throws, both lists stay empty and the exception reaches the calling command.
        var serverSummaries = await _serverProfileService.GetServersAsync(
                _selectedInstance?.Id,
                true,
                cancellationToken)
            .ConfigureAwait(true);
        foreach (var server in serverSummaries)
        {
            _allServers.Add(ServerProfileViewModel.From(server));
        }

        ApplyServerFilter(previousServerId);
    }

    private void ApplyServerFilter(Guid? preferredServerId = null)
    {
        // An explicit id wins; otherwise the current selection is kept when it is still visible
        // after filtering.
        var selectedServerId = preferredServerId ?? SelectedServer?.Id;
        Servers.Clear();

        foreach (var server in _allServers.Where(MatchesServerSearch))
        {
            Servers.Add(server);
        }

        // The selection becomes null when the preferred server is filtered out, which also leaves
        // the form fields as they were.
        SelectedServer = selectedServerId is { } id
            ? Servers.FirstOrDefault(server => server.Id == id)
            : null;

        // These computed texts depend on both list counts and have no backing field, so they are
        // raised by hand.
        OnPropertyChanged(nameof(EmptyServersTitle));
        OnPropertyChanged(nameof(EmptyServersMessage));
        OnPropertyChanged(nameof(ServerSearchSummary));
        NotifyCommandStateChanged();
    }

    private bool MatchesServerSearch(ServerProfileViewModel server)
    {
        // The query is split on spaces, and a server must match every token, with each token able
        // to match any field. Example: "lobby 25565" matches a server named "Lobby" that uses port
        // 25565.
        var tokens = ServerSearchQuery.Trim()
            .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (tokens.Length == 0)
        {
            return true;
        }

        return tokens.All(token => ServerContainsToken(server, token));
    }

    /// <summary>
    /// Status-derived fields such as Status, Latency and Players are searched too, so a ping can
    /// change which servers match.
    /// </summary>
    private static bool ServerContainsToken(ServerProfileViewModel server, string token)
        => ContainsToken(server.Name, token)
            || ContainsToken(server.Address, token)
            || ContainsToken(server.Port.ToString(CultureInfo.InvariantCulture), token)
            || ContainsToken(server.Endpoint, token)
            || ContainsToken(server.Detail, token)
            || ContainsToken(server.InstanceDisplay, token)
            || ContainsToken(server.FavoriteStatus, token)
            || ContainsToken(server.LastChecked, token)
            || ContainsToken(server.Status, token)
            || ContainsToken(server.Latency, token)
            || ContainsToken(server.Players, token)
            || ContainsToken(server.Version, token)
            || ContainsToken(server.Description, token);

    private void ApplySelectedInstanceState()
    {
        if (_selectedInstance is null)
        {
            SelectedInstanceName = Localize("No instance selected", "Chưa chọn hồ sơ");
            SelectedInstanceDetails = Localize("Saved servers are shown globally until an instance is selected.", "Máy chủ đã lưu sẽ hiển thị chung cho đến khi chọn hồ sơ.");
            // Both localized texts are built up front and `Localize` chooses one of them.
            StatusMessage = Localize($"{_allServers.Count:N0} saved server(s) available.", $"Có {_allServers.Count:N0} máy chủ đã lưu.");
            // With no instance, a new server can only be global, so the form flag follows.
            IsGlobalServer = true;
        }
        else
        {
            SelectedInstanceName = _selectedInstance.Name;
            SelectedInstanceDetails = $"{_selectedInstance.MinecraftVersion} - {_selectedInstance.LoaderType}";
            StatusMessage = Localize($"{_allServers.Count:N0} server(s) available for {_selectedInstance.Name}.", $"Có {_allServers.Count:N0} máy chủ cho {_selectedInstance.Name}.");
        }

        NotifyCommandStateChanged();
    }

    private bool TryGetPort(out int port)
    {
        // `int.TryParse` uses the current culture. "0" and "65536" parse but are rejected, and
        // "abc" fails to parse.
        if (int.TryParse(ServerPortText, out port))
        {
            return port is >= 1 and <= 65535;
        }

        return false;
    }

    /// <summary>
    /// Raises both the command `CanExecute` events and the matching `Can*` properties, because the
    /// view may bind to either.
    /// </summary>
    private void NotifyCommandStateChanged()
    {
        RefreshCommand.NotifyCanExecuteChanged();
        SaveCommand.NotifyCanExecuteChanged();
        ClearFormCommand.NotifyCanExecuteChanged();
        ToggleFavoriteCommand.NotifyCanExecuteChanged();
        DeleteSelectedCommand.NotifyCanExecuteChanged();
        PingSelectedCommand.NotifyCanExecuteChanged();
        PingAllCommand.NotifyCanExecuteChanged();
        LaunchSelectedCommand.NotifyCanExecuteChanged();
        SyncInstanceCommand.NotifyCanExecuteChanged();
        ImportInstanceCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanSave));
        OnPropertyChanged(nameof(CanClearForm));
        OnPropertyChanged(nameof(CanToggleFavorite));
        OnPropertyChanged(nameof(CanDeleteSelected));
        OnPropertyChanged(nameof(CanPingSelected));
        OnPropertyChanged(nameof(CanPingAll));
        OnPropertyChanged(nameof(CanLaunchSelected));
        OnPropertyChanged(nameof(CanSyncInstance));
        OnPropertyChanged(nameof(CanImportInstance));
    }

    private void ApplyStatus(ServerProfileStatusResult result)
    {
        // A result whose id is not in the current list is ignored.
        var server = _allServers.FirstOrDefault(item => item.Id == result.ServerId);
        server?.ApplyStatus(result.Status);
        if (HasServerSearchQuery)
        {
            // The list is re-filtered only when a search is active, since the new status values
            // may add or remove matches.
            ApplyServerFilter(SelectedServer?.Id);
        }
        else
        {
            // With no search, membership cannot change, so only the summary is raised.
            OnPropertyChanged(nameof(ServerSearchSummary));
        }
    }

    private static string FormatPingStatus(string serverName, MinecraftServerStatus status)
    {
        if (!status.IsOnline)
        {
            return $"{serverName} is offline: {status.ErrorMessage}";
        }

        // `N0` rounds to whole milliseconds, so a latency of 42.6 ms shows as "43 ms".
        var latency = status.Latency.HasValue
            ? $"{status.Latency.Value.TotalMilliseconds:N0} ms"
            : "unknown latency";
        // The player count is shown only when both numbers are present. For example, 3 online and
        // 20 max gives "3/20 players".
        var players = status.OnlinePlayers.HasValue && status.MaxPlayers.HasValue
            ? $"{status.OnlinePlayers}/{status.MaxPlayers} players"
            : "players unavailable";
        return $"{serverName} is online: {players}, {latency}.";
    }

    /// <summary>
    /// Null or blank fields never match. The comparison is ordinal and case-insensitive, so "LOBBY"
    /// matches "lobby".
    /// </summary>
    private static bool ContainsToken(string? value, string token)
        => !string.IsNullOrWhiteSpace(value)
            && value.Contains(token, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Choosing a server copies it into the edit form, while clearing the selection leaves the form
    /// values in place.
    /// </summary>
    partial void OnSelectedServerChanged(ServerProfileViewModel? value)
    {
        // Any selection change cancels an armed delete, so a confirm click cannot remove a
        // different server.
        IsDeleteConfirmationPending = false;
        if (value is not null)
        {
            ServerName = value.Name;
            ServerAddress = value.Address;
            ServerPortText = value.Port.ToString(CultureInfo.InvariantCulture);
            // A profile with no instance id is treated as global.
            IsGlobalServer = value.InstanceId is null;
            IsFavorite = value.IsFavorite;
        }

        NotifyCommandStateChanged();
    }

    partial void OnServerNameChanged(string value)
    {
        SaveCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanSave));
    }

    partial void OnServerAddressChanged(string value)
    {
        SaveCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanSave));
    }

    partial void OnServerPortTextChanged(string value)
    {
        SaveCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanSave));
    }

    /// <summary>
    /// Each keystroke re-filters and tries to keep the current selection.
    /// </summary>
    partial void OnServerSearchQueryChanged(string value)
        => ApplyServerFilter(SelectedServer?.Id);

    /// <summary>
    /// Because every `Can*` property checks `IsBusy`, any change to it re-evaluates all commands.
    /// </summary>
    partial void OnIsBusyChanged(bool value)
        => NotifyCommandStateChanged();

    /// <summary>
    /// Switches the delete button label between "Delete" and "Confirm Delete".
    /// </summary>
    partial void OnIsDeleteConfirmationPendingChanged(bool value)
        => OnPropertyChanged(nameof(DeleteButtonText));
}
