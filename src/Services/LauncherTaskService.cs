/*
 * Runs one long launcher operation at a time and exposes its title, message, progress and running
 * flag as observable properties for binding. RunAsync claims the single slot by storing a linked
 * CancellationTokenSource under _operationGate. It then resets the display state, forwards
 * progress through ReportProgress and frees the slot in finally. Cancel, also exposed as
 * CancelCommand, cancels the stored source. A second RunAsync while one is active throws instead
 * of queueing.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NovaLauncher.Application.Models;

namespace NovaLauncher.App.Services;

public sealed partial class LauncherTaskService : ObservableObject, ILauncherTaskService
{
    /// <summary>
    /// Guards every read and write of _operationCancellation, pairing the claim in RunAsync with
    /// the release in its finally and with Cancel.
    /// </summary>
    private readonly object _operationGate = new();
    /// <summary>
    /// Non-null exactly while an operation holds the slot; it holds the same source that RunAsync
    /// disposes when it ends.
    /// </summary>
    private CancellationTokenSource? _operationCancellation;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsOperationVisible))]
    private bool isOperationRunning;

    [ObservableProperty]
    private string operationTitle = "Idle";

    [ObservableProperty]
    private string operationMessage = "Idle";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(OperationProgressText))]
    private double operationProgressPercent;

    /// <summary>
    /// CanExecute reads IsOperationRunning; OnIsOperationRunningChanged re-queries it on every
    /// change so bound buttons enable and disable.
    /// </summary>
    public LauncherTaskService() => CancelCommand = new RelayCommand(Cancel, () => IsOperationRunning);

    public IRelayCommand CancelCommand { get; }

    public bool IsOperationVisible => IsOperationRunning;

    /// <summary>
    /// The "0" format rounds, so 42.6 shows as "43%".
    /// </summary>
    public string OperationProgressText => $"{OperationProgressPercent:0}%";

    public async Task RunAsync(
        string title,
        Func<IProgress<InstallProgress>, CancellationToken, Task> operation,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(operation);
        // An already-canceled token throws here, before the slot is claimed, so no state changes.
        cancellationToken.ThrowIfCancellationRequested();

        // Linking lets either the caller's token or Cancel stop the operation. The using disposes
        // it only after finally has released the slot.
        using var operationCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        lock (_operationGate)
        {
            if (_operationCancellation is not null)
            {
                throw new InvalidOperationException("Another launcher operation is already running.");
            }

            _operationCancellation = operationCancellation;
        }

        OperationTitle = title;
        OperationMessage = "Starting...";
        OperationProgressPercent = 0;
        IsOperationRunning = true;
        try
        {
            // Progress<T> posts to the context captured here, so reports arrive on the UI thread
            // when RunAsync starts there. Reports arriving after the slot is released fail the
            // reference check and cannot overwrite the final message.
            var progress = new Progress<InstallProgress>(value =>
            {
                if (ReferenceEquals(_operationCancellation, operationCancellation))
                {
                    ReportProgress(value);
                }
            });
            await operation(progress, operationCancellation.Token);
            // Only success reaches 100; ReportProgress caps at 99, so 100% always means
            // completion.
            OperationProgressPercent = 100;
            OperationMessage = "Completed.";
        }
        catch (OperationCanceledException)
        {
            OperationMessage = "Cancel requested.";
            // The message is updated and the exception is rethrown, so callers still see
            // cancellation and failure.
            throw;
        }
        catch (Exception exception)
        {
            OperationMessage = $"Failed: {exception.Message}";
            throw;
        }
        finally
        {
            lock (_operationGate)
            {
                // Releases the slot only if it still holds this run's source.
                if (ReferenceEquals(_operationCancellation, operationCancellation))
                {
                    _operationCancellation = null;
                }
            }

            IsOperationRunning = false;
        }
    }

    /// <summary>
    /// Does nothing when idle. The source is read and canceled under the lock, so RunAsync, which
    /// clears it under the lock before disposing it, never leaves it disposed here.
    /// </summary>
    public void Cancel()
    {
        lock (_operationGate)
        {
            if (_operationCancellation is null)
            {
                return;
            }

            OperationMessage = "Cancel requested...";
            _operationCancellation.Cancel();
        }
    }

    partial void OnIsOperationRunningChanged(bool value)
    {
        // Re-evaluates CanExecute so the cancel button follows the running state.
        CancelCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(IsOperationVisible));
    }

    private void ReportProgress(InstallProgress progress)
    {
        // Asset-stage reports show only the percentage, clamped to 0–99, with the message cleared.
        if (progress.Stage.StartsWith("Asset", StringComparison.OrdinalIgnoreCase))
        {
            OperationProgressPercent = Math.Clamp(progress.Percent, 0, 99);
            OperationMessage = string.Empty;
            return;
        }

        // A total of zero or less becomes 1, avoiding "x/0", and completed is capped at total, so
        // 7 of 5 shows "(5/5)".
        int totalSteps = progress.TotalSteps <= 0 ? 1 : progress.TotalSteps;
        int completedSteps = Math.Min(progress.CompletedSteps, totalSteps);
        OperationProgressPercent = Math.Min(99, progress.Percent);
        OperationMessage = progress.FileName is null
            ? $"{progress.Stage} ({completedSteps}/{totalSteps})"
            : $"{progress.Stage}: {progress.FileName} ({completedSteps}/{totalSteps})";

        // Null or zero TotalBytes skips the size suffix; 5,242,880 of 10,485,760 bytes appends " ·
        // 5.0/10.0 MB".
        if (progress.TotalBytes is > 0)
        {
            OperationMessage += $" · {progress.DownloadedBytes / 1_048_576.0:0.0}/{progress.TotalBytes.Value / 1_048_576.0:0.0} MB";
        }
    }
}
