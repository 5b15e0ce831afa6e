/*
 * Drives a first-run setup screen. InitializeAsync gathers saved accounts, detected Java runtimes
 * and a GPU analysis at the same time and turns them into localized summary strings for the view.
 * Commands rerun Java detection, open the Windows graphics settings, copy the recommended javaw
 * path, and finish setup. ApplyJavaDetection is shared by initialization and the detect command,
 * so both yield the same summary and recommendation. Finishing records completion in settings and
 * then raises RequestClose for the owning window.
 */
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NovaLauncher.App.Localization;
using NovaLauncher.Application.Interfaces;
using NovaLauncher.Application.Models;
using NovaLauncher.Domain.Entities;

namespace NovaLauncher.App.ViewModels;

public sealed partial class FirstRunViewModel : ObservableObject
{
    private readonly ISettingsService _settingsService;
    private readonly IAuthenticationService _authenticationService;
    private readonly IJavaRuntimeService _javaRuntimeService;
    private readonly IGpuPreferenceService _gpuPreferenceService;
    private readonly IAppDataService _appDataService;
    private readonly ILocalizationService _localizationService;

    /// <summary>
    /// Has no initializer because the constructor fills it with the shared data directory path.
    /// </summary>
    [ObservableProperty]
    private string storageSummary;

    [ObservableProperty]
    private string accountSummary = string.Empty;

    [ObservableProperty]
    private string javaSummary = string.Empty;

    [ObservableProperty]
    private string gpuSummary = string.Empty;

    /// <summary>
    /// HasRecommendedJavawPath is computed from this field, so it needs its own change notification
    /// whenever the path changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasRecommendedJavawPath))]
    private string recommendedJavawPath = string.Empty;

    [ObservableProperty]
    private string memorySummary = string.Empty;

    [ObservableProperty]
    private string statusMessage = string.Empty;

    [ObservableProperty]
    private bool isBusy;

    public FirstRunViewModel(
        ISettingsService settingsService,
        IAuthenticationService authenticationService,
        IJavaRuntimeService javaRuntimeService,
        IGpuPreferenceService gpuPreferenceService,
        IAppDataService appDataService,
        ILocalizationService localizationService)
    {
        _settingsService = settingsService;
        _authenticationService = authenticationService;
        _javaRuntimeService = javaRuntimeService;
        _gpuPreferenceService = gpuPreferenceService;
        _appDataService = appDataService;
        _localizationService = localizationService;
        StorageSummary = _appDataService.Paths.SharedDirectory;
    }

    /// <summary>
    /// Raised only after the completed-first-run settings have been saved without an exception.
    /// </summary>
    public event EventHandler? RequestClose;

    public bool HasRecommendedJavawPath => !string.IsNullOrWhiteSpace(RecommendedJavawPath);

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        IsBusy = true;
        StatusMessage = Text("FirstRunAnalyzing");
        try
        {
            var accountTask = _authenticationService.GetAccountsAsync(cancellationToken);
            var javaTask = _javaRuntimeService.DetectAsync(cancellationToken);
            var gpuTask = _gpuPreferenceService.AnalyzeAsync(cancellationToken);
            // All three tasks start before any await, so they run concurrently; if any fails,
            // WhenAll rethrows and the catch below reports it.
            await Task.WhenAll(accountTask, javaTask, gpuTask).ConfigureAwait(true);

            // These awaits only unwrap results, because WhenAll has already completed every task.
            var accounts = await accountTask.ConfigureAwait(true);
            var javaRuntimes = await javaTask.ConfigureAwait(true);
            var recommendation = await gpuTask.ConfigureAwait(true);

            AccountSummary = accounts.Count == 0
                ? Text("FirstRunAccountMissing")
                : string.Format(Text("FirstRunAccountCountFormat"), accounts.Count);
            ApplyJavaDetection(javaRuntimes);
            // For example, two adapters select the multiple format with the count 2, and one
            // adapter shows its name.
            GpuSummary = recommendation.AdapterNames.Count switch
            {
                0 => Text("FirstRunGpuUnknown"),
                1 => string.Format(Text("FirstRunGpuSingleFormat"), recommendation.AdapterNames[0]),
                _ => string.Format(Text("FirstRunGpuMultipleFormat"), recommendation.AdapterNames.Count)
            };
            MemorySummary = Text("FirstRunMemorySummary");
            StatusMessage = Text("FirstRunReady");
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            StatusMessage = string.Format(Text("FirstRunAnalyzeFailedFormat"), exception.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Unlike InitializeAsync, this method does not catch detection errors; it only resets IsBusy.
    /// </summary>
    [RelayCommand]
    private async Task DetectJavaAsync(CancellationToken cancellationToken)
    {
        IsBusy = true;
        try
        {
            var runtimes = await _javaRuntimeService.DetectAsync(cancellationToken).ConfigureAwait(true);
            ApplyJavaDetection(runtimes);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void OpenGpuSettings()
    {
        _gpuPreferenceService.OpenWindowsGraphicsSettings();
        StatusMessage = Text("FirstRunGpuSettingsOpened");
    }

    [RelayCommand]
    private void CopyJavaPath()
    {
        if (string.IsNullOrWhiteSpace(RecommendedJavawPath))
        {
            StatusMessage = Text("FirstRunJavaPathUnavailable");
            return;
        }

        Clipboard.SetText(RecommendedJavawPath);
        StatusMessage = Text("FirstRunJavaPathCopied");
    }

    [RelayCommand]
    private async Task CompleteAsync(CancellationToken cancellationToken)
    {
        IsBusy = true;
        try
        {
            var settings = await _settingsService.GetAsync(cancellationToken).ConfigureAwait(true);
            // The with expression copies the loaded settings record, changing only these two
            // properties, so all other saved values are kept.
            await _settingsService.SaveAsync(settings with
            {
                HasCompletedFirstRun = true,
                FirstRunCompletedAt = DateTimeOffset.UtcNow
            }, cancellationToken).ConfigureAwait(true);
            RequestClose?.Invoke(this, EventArgs.Empty);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void ApplyJavaDetection(IReadOnlyList<JavaRuntime> runtimes)
    {
        // Distinct applies to the version labels, not to the count: two Java 17 runtimes give a
        // count of 2 but list "Java 17" once.
        JavaSummary = runtimes.Count == 0
            ? Text("FirstRunJavaMissing")
            : string.Format(Text("FirstRunJavaCountFormat"), runtimes.Count, string.Join(", ", runtimes.Select(runtime => $"Java {runtime.MajorVersion}").Distinct()));

        // Descending order on bools puts true first, so a default runtime wins over a managed one,
        // and either wins over a newer version. For example, a default Java 17 beats a managed
        // Java 21.
        var recommended = runtimes
            .OrderByDescending(runtime => runtime.IsDefault)
            .ThenByDescending(runtime => runtime.IsManaged)
            .ThenByDescending(runtime => runtime.MajorVersion)
            .FirstOrDefault();
        // An empty list leaves no recommendation, which also makes HasRecommendedJavawPath false.
        if (recommended is null)
        {
            RecommendedJavawPath = string.Empty;
            return;
        }

        // Prefers javaw.exe next to the detected executable. If there is no directory or the file
        // does not exist, it falls back to the detected path itself.
        var directory = Path.GetDirectoryName(recommended.JavaPath);
        var javaw = string.IsNullOrWhiteSpace(directory) ? string.Empty : Path.Combine(directory, "javaw.exe");
        RecommendedJavawPath = File.Exists(javaw) ? javaw : recommended.JavaPath;
    }

    /// <summary>
    /// Every user-facing string in this view model goes through this lookup, so keys must exist in
    /// the localization service.
    /// </summary>
    private string Text(string key) => _localizationService.GetString(key);
}
