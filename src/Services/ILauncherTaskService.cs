/*
 * Contract for one visible background operation that exposes a title, message, progress and cancel
 * command for binding. RunAsync hands the operation a progress sink and a cancellation token.
 * Cancel and CancelCommand request that token's cancellation.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NovaLauncher.Application.Models;

namespace NovaLauncher.App.Services;

public interface ILauncherTaskService : INotifyPropertyChanged
{
    bool IsOperationVisible { get; }
    bool IsOperationRunning { get; }
    string OperationTitle { get; }
    string OperationMessage { get; }
    double OperationProgressPercent { get; }
    string OperationProgressText { get; }
    IRelayCommand CancelCommand { get; }

    Task RunAsync(
        string title,
        Func<IProgress<InstallProgress>, CancellationToken, Task> operation,
        CancellationToken cancellationToken = default);

    void Cancel();
}
