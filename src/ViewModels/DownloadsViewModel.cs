/*
 * Backs a downloads page that rebuilds its list from the queue service's 150 most recent entries
 * on every refresh. Each action follows the same steps. It checks the selection, sets IsBusy,
 * calls the service and writes an outcome message. It then refreshes with keepStatus so that
 * message survives. Command enablement comes from IsBusy and the selected item's flags, and
 * changes to either re-raise CanExecute on every command. Queue events raised off the UI thread
 * are marshalled to the WPF dispatcher before the list is touched.
 */
using NovaLauncher.Application.Interfaces;
using NovaLauncher.App.Localization;
using System.Collections.ObjectModel;
using System.Globalization;

namespace NovaLauncher.App.ViewModels;

/// <summary>
/// Shows tracked managed downloads and exposes safe controls for retrying,
/// pausing, resuming, and cancelling downloads.
/// </summary>
public sealed class DownloadsViewModel : PageViewModelBase
{
    private readonly IDownloadQueueService _downloadQueueService;
    private readonly ILocalizationService _localizationService;
    /// <summary>
    /// After each refresh this points at a newly built item with the same Id, not at the old
    /// instance.
    /// </summary>
    private DownloadQueueItemViewModel? _selectedDownload;
    private bool _isBusy;
    private string _statusMessage = string.Empty;

    public ObservableCollection<DownloadQueueItemViewModel> Downloads { get; } = [];

    public DownloadsViewModel(IDownloadQueueService downloadQueueService, ILocalizationService localizationService) : base(
        "Downloads",
        "Track queued files, progress, retry state, and cancellation.")
    {
        _downloadQueueService = downloadQueueService;
        _localizationService = localizationService;
        _downloadQueueService.QueueChanged += OnQueueChanged;
        _localizationService.LanguageChanged += OnLanguageChanged;

        // A manual refresh passes keepStatus false, so it always replaces the status with a
        // timestamp or the "none tracked" text.
        RefreshCommand = new CommunityToolkit.Mvvm.Input.AsyncRelayCommand(token => RefreshAsync(false, token));
        RetrySelectedCommand = new CommunityToolkit.Mvvm.Input.AsyncRelayCommand(RetrySelectedAsync, CanRetrySelected);
        PauseSelectedCommand = new CommunityToolkit.Mvvm.Input.AsyncRelayCommand(PauseSelectedAsync, CanPauseSelected);
        ResumeSelectedCommand = new CommunityToolkit.Mvvm.Input.AsyncRelayCommand(ResumeSelectedAsync, CanResumeSelected);
        CancelSelectedCommand = new CommunityToolkit.Mvvm.Input.AsyncRelayCommand(CancelSelectedAsync, CanCancelSelected);
        ClearFinishedCommand = new CommunityToolkit.Mvvm.Input.AsyncRelayCommand(ClearFinishedAsync, CanClearFinished);
        // Shown only until the first refresh completes, because that refresh runs with keepStatus
        // false.
        _statusMessage = Text("DownloadsInitialStatus");

        // RefreshAsync catches every exception into StatusMessage, so discarding this task loses
        // no failure.
        _ = RefreshAsync();
    }

    public CommunityToolkit.Mvvm.Input.IAsyncRelayCommand RefreshCommand { get; }

    public CommunityToolkit.Mvvm.Input.IAsyncRelayCommand RetrySelectedCommand { get; }

    public CommunityToolkit.Mvvm.Input.IAsyncRelayCommand PauseSelectedCommand { get; }

    public CommunityToolkit.Mvvm.Input.IAsyncRelayCommand ResumeSelectedCommand { get; }

    public CommunityToolkit.Mvvm.Input.IAsyncRelayCommand CancelSelectedCommand { get; }

    public CommunityToolkit.Mvvm.Input.IAsyncRelayCommand ClearFinishedCommand { get; }

    public DownloadQueueItemViewModel? SelectedDownload
    {
        get => _selectedDownload;
        set
        {
            // SetProperty returns true only on an actual change, so commands are re-evaluated only
            // when the selection really changes.
            if (SetProperty(ref _selectedDownload, value))
            {
                NotifyActionCommandsChanged();
            }
        }
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // While busy, every Can* check returns false, so all five action commands are
            // disabled.
            if (SetProperty(ref _isBusy, value))
            {
                NotifyActionCommandsChanged();
            }
        }
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    public string QueueStatus
    {
        get
        {
            // Example: 5 items with 1 Downloading, 2 Queued and 1 Failed give the arguments (5, 1,
            // 2, 1). Any other status counts only toward the total.
            if (Downloads.Count == 0)
            {
                return Text("DownloadsQueueEmpty");
            }

            var active = Downloads.Count(download => download.Status == NovaLauncher.Domain.Enums.DownloadStatus.Downloading);
            var queued = Downloads.Count(download => download.Status == NovaLauncher.Domain.Enums.DownloadStatus.Queued);
            var failed = Downloads.Count(download => download.Status == NovaLauncher.Domain.Enums.DownloadStatus.Failed);
            return Format("DownloadsQueueStatusFormat", Downloads.Count, active, queued, failed);
        }
    }

    public string PolicySummary => Text("DownloadsPolicySummary");

    public double OverallProgressPercent
    {
        get
        {
            if (Downloads.Count == 0)
            {
                return 0;
            }

            // Averages only Queued and Downloading items when any exist. Example: Queued at 0%,
            // Downloading at 50% and a finished item at 100% give (0 + 50) / 2 = 25. With no
            // active items, all items are averaged.
            var active = Downloads.Where(download => download.Status is NovaLauncher.Domain.Enums.DownloadStatus.Queued or NovaLauncher.Domain.Enums.DownloadStatus.Downloading).ToList();
            return (active.Count > 0 ? active : Downloads.ToList()).Average(download => download.ProgressPercent);
        }
    }

    /// <summary>
    /// With <paramref name="keepStatus" /> the list is rebuilt under the status an action or an
    /// earlier refresh left.
    /// </summary>
    private async Task RefreshAsync(bool keepStatus = false, CancellationToken cancellationToken = default)
    {
        try
        {
            // The selection is captured by Id because the rebuilt list holds new item instances,
            // so the old reference would not match any of them.
            var selectedId = SelectedDownload?.Id;
            // ConfigureAwait(true) resumes on the captured context, keeping the changes to the
            // bound ObservableCollection on the UI thread.
            var recentDownloads = await _downloadQueueService.GetRecentAsync(150, cancellationToken).ConfigureAwait(true);

            Downloads.Clear();
            foreach (var download in recentDownloads)
            {
                Downloads.Add(DownloadQueueItemViewModel.From(download));
            }

            // Falls back to the first item when the previous selection is gone, and to null when
            // the list is empty.
            SelectedDownload = Downloads.FirstOrDefault(download => download.Id == selectedId)
                ?? Downloads.FirstOrDefault();
            if (!keepStatus)
            {
                StatusMessage = Downloads.Count == 0
                    ? Text("DownloadsNoneTracked")
                    : Format("DownloadsRefreshedFormat", DateTimeOffset.Now.ToString("HH:mm:ss"));
            }

            // QueueStatus and OverallProgressPercent are computed values with no backing field, so
            // they must be raised by hand after the list changes.
            NotifySummaryChanged();
        }
        catch (Exception exception)
        {
            StatusMessage = Format("DownloadsRefreshFailedFormat", exception.Message);
        }
    }

    private async Task RetrySelectedAsync(CancellationToken cancellationToken = default)
    {
        if (SelectedDownload is null)
        {
            return;
        }

        // Disables this command and the others while the service call is in flight.
        IsBusy = true;

        try
        {
            StatusMessage = Format("DownloadsRetryingFormat", SelectedDownload.FileName);
            await _downloadQueueService.RetryAsync(SelectedDownload.Id, cancellationToken: cancellationToken).ConfigureAwait(true);
            StatusMessage = Format("DownloadsRetriedFormat", SelectedDownload.FileName);
        }
        catch (OperationCanceledException)
        {
            // Cancellation gets its own message, separate from the failure text.
            StatusMessage = Format("DownloadsRetryCanceledFormat", SelectedDownload.FileName);
        }
        catch (Exception exception)
        {
            StatusMessage = Format("DownloadsRetryFailedFormat", SelectedDownload.FileName, exception.Message);
        }
        finally
        {
            // IsBusy is cleared before the refresh, so the commands re-enable according to the
            // refreshed selection. The refresh uses its default token, so it runs even after a
            // cancelled retry.
            IsBusy = false;
            await RefreshAsync(keepStatus: true).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Unlike the other actions, this one does not set IsBusy. An OperationCanceledException is not
    /// caught here, so it leaves the method before the refresh below runs.
    /// </summary>
    private async Task PauseSelectedAsync(CancellationToken cancellationToken = default)
    {
        if (SelectedDownload is null)
        {
            return;
        }

        try
        {
            await _downloadQueueService.PauseAsync(SelectedDownload.Id, cancellationToken).ConfigureAwait(true);
            StatusMessage = Format("DownloadsPausedFormat", SelectedDownload.FileName);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            StatusMessage = Format("DownloadsPauseFailedFormat", SelectedDownload.FileName, exception.Message);
        }

        await RefreshAsync(keepStatus: true).ConfigureAwait(true);
    }

    private async Task ResumeSelectedAsync(CancellationToken cancellationToken = default)
    {
        if (SelectedDownload is null)
        {
            return;
        }

        IsBusy = true;

        try
        {
            // Every message reads SelectedDownload again, so each one uses whatever item is
            // selected at the moment it is written.
            StatusMessage = Format("DownloadsResumingFormat", SelectedDownload.FileName);
            await _downloadQueueService.ResumeAsync(SelectedDownload.Id, cancellationToken: cancellationToken).ConfigureAwait(true);
            StatusMessage = Format("DownloadsResumedFormat", SelectedDownload.FileName);
        }
        catch (OperationCanceledException)
        {
            StatusMessage = Format("DownloadsResumeCanceledFormat", SelectedDownload.FileName);
        }
        catch (Exception exception)
        {
            StatusMessage = Format("DownloadsResumeFailedFormat", SelectedDownload.FileName, exception.Message);
        }
        finally
        {
            IsBusy = false;
            await RefreshAsync(keepStatus: true).ConfigureAwait(true);
        }
    }

    private async Task CancelSelectedAsync(CancellationToken cancellationToken = default)
    {
        if (SelectedDownload is null)
        {
            return;
        }

        IsBusy = true;

        try
        {
            // A cancellation exception from this call falls into the general catch and is reported
            // with the cancel-failed text.
            await _downloadQueueService.CancelAsync(SelectedDownload.Id, cancellationToken).ConfigureAwait(true);
            StatusMessage = Format("DownloadsCancelRequestedFormat", SelectedDownload.FileName);
        }
        catch (Exception exception)
        {
            StatusMessage = Format("DownloadsCancelFailedFormat", SelectedDownload.FileName, exception.Message);
        }
        finally
        {
            IsBusy = false;
            await RefreshAsync(keepStatus: true).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Needs no selection. CanClearFinished only requires at least one finished item.
    /// </summary>
    private async Task ClearFinishedAsync(CancellationToken cancellationToken = default)
    {
        IsBusy = true;

        try
        {
            await _downloadQueueService.ClearFinishedAsync(cancellationToken).ConfigureAwait(true);
            StatusMessage = Text("DownloadsClearedStatus");
        }
        catch (Exception exception)
        {
            StatusMessage = Format("DownloadsClearFailedFormat", exception.Message);
        }
        finally
        {
            IsBusy = false;
            await RefreshAsync(keepStatus: true).ConfigureAwait(true);
        }
    }

    private bool CanRetrySelected()
    {
        // The comparison with true turns a null selection into false.
        return !IsBusy && SelectedDownload?.CanRetry == true;
    }

    private bool CanPauseSelected()
    {
        return !IsBusy && SelectedDownload?.CanPause == true;
    }

    private bool CanResumeSelected()
    {
        return !IsBusy && SelectedDownload?.CanResume == true;
    }

    private bool CanCancelSelected()
    {
        return !IsBusy && SelectedDownload?.CanCancel == true;
    }

    private bool CanClearFinished()
    {
        // This depends on the list rather than the selection, which is why NotifySummaryChanged
        // also re-raises it after each refresh.
        return !IsBusy && Downloads.Any(download => download.IsFinished);
    }

    private void NotifySummaryChanged()
    {
        OnPropertyChanged(nameof(QueueStatus));
        OnPropertyChanged(nameof(OverallProgressPercent));
        ClearFinishedCommand.NotifyCanExecuteChanged();
    }

    private void NotifyActionCommandsChanged()
    {
        RetrySelectedCommand.NotifyCanExecuteChanged();
        PauseSelectedCommand.NotifyCanExecuteChanged();
        ResumeSelectedCommand.NotifyCanExecuteChanged();
        CancelSelectedCommand.NotifyCanExecuteChanged();
        ClearFinishedCommand.NotifyCanExecuteChanged();
    }

    private void OnQueueChanged(object? sender, EventArgs e)
    {
        // Application.Current can be null, for example outside a running WPF app. In that case the
        // refresh runs directly on the raising thread.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;

        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            // BeginInvoke queues the refresh and returns without waiting for it.
            dispatcher.BeginInvoke(() => _ = RefreshAsync(keepStatus: true));
            return;
        }

        _ = RefreshAsync(keepStatus: true);
    }

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        OnPropertyChanged(nameof(QueueStatus));
        OnPropertyChanged(nameof(PolicySummary));
        // Uses keepStatus false so the status line is regenerated in the new language. The list is
        // rebuilt at the same time.
        _ = RefreshAsync();
    }

    private string Text(string key) => _localizationService.GetString(key);

    /// <summary>
    /// Formats with CurrentCulture, and the template is looked up on every call, so the text
    /// follows the active language.
    /// </summary>
    private string Format(string key, params object[] args) => string.Format(CultureInfo.CurrentCulture, Text(key), args);
}
