using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using NovaLauncher.App.Bootstrapper;
using NovaLauncher.App.Localization;
using NovaLauncher.App.Services;
using NovaLauncher.App.ViewModels;
using NovaLauncher.App.Views;
using NovaLauncher.Application.Interfaces;
using NovaLauncher.Infrastructure.Files;
using NovaLauncher.Infrastructure.Updates;
using Serilog;

namespace NovaLauncher.App;

/// <summary>
/// Entry point: sets up logging and the host, runs start-up maintenance, shows the first-run
/// window when needed and then the main window.
/// </summary>
public partial class App : System.Windows.Application
{
    private IHost? _host;

    protected override async void OnStartup(StartupEventArgs e)
    {
        // A copy started by LauncherSelfUpdateService applies the update without any UI and exits.
        if (LauncherUpdateApplicator.TryRunApplyMode(e.Args))
        {
            Shutdown();
            return;
        }

        base.OnStartup(e);

        // The first-run dialog must not end the app when it closes, so shutdown is explicit until
        // the main window exists.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        try
        {
            // The data root is migrated before the log folder is chosen, so the log lands in the
            // final data root.
            AppDataService.MigrateLegacyDataRootIfNeeded();
            var paths = AppDataService.CreatePaths();
            Directory.CreateDirectory(paths.LogsDirectory);
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Information()
                .Enrich.FromLogContext()
                .WriteTo.File(
                    Path.Combine(paths.LogsDirectory, "launcher-.log"),
                    rollingInterval: RollingInterval.Day,
                    retainedFileCountLimit: 14,
                    shared: true)
                .CreateLogger();
            Log.Information("Launcher starting (data root {RootDirectory}).", paths.RootDirectory);

            _host = ApplicationHost.Create(e.Args);
            await _host.StartAsync();

            HookUnhandledExceptions();

            var services = _host.Services;
            await services.GetRequiredService<StartupMaintenanceService>().RunAsync(CancellationToken.None);

            var settings = await services.GetRequiredService<ISettingsService>().GetAsync();
            if (!settings.HasCompletedFirstRun)
            {
                // The first-run window is shown before the main window applies the settings, so it
                // applies the saved language and look itself.
                services.GetRequiredService<ILocalizationService>().ApplyLanguage(settings.Language);
                var themeService = services.GetRequiredService<IThemeService>();
                await themeService.ApplyThemeAsync(settings.ThemeMode);
                await themeService.ApplyColorSchemeAsync(settings.ColorScheme);

                services.GetRequiredService<FirstRunWindow>().ShowDialog();
            }

            var window = services.GetRequiredService<MainWindow>();
            MainWindow = window;
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            window.Show();

            await services.GetRequiredService<MainWindowViewModel>().InitializeAsync();
            Log.Information("Launcher started.");
            _ = RunLauncherUpdateAsync(services, e.Args);
        }
        catch (Exception exception)
        {
            Log.Fatal(exception, "Launcher failed to start.");
            MessageBox.Show(
                $"The launcher could not start.{Environment.NewLine}{Environment.NewLine}{exception.Message}",
                "Launcher",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        var host = _host;
        if (host is not null)
        {
            try
            {
                // Stopped off the UI thread so hosted services that resume on the captured context
                // cannot deadlock the blocked dispatcher.
                Task.Run(() => host.StopAsync(TimeSpan.FromSeconds(5))).GetAwaiter().GetResult();
            }
            catch (Exception exception)
            {
                Log.Warning(exception, "Host did not stop cleanly.");
            }

            host.Dispose();
            _host = null;
        }

        Log.Information("Launcher exited with code {ExitCode}.", e.ApplicationExitCode);
        Log.CloseAndFlush();
        base.OnExit(e);
    }

    /// <summary>
    /// Confirms a just-applied update (success alert and the health file the apply host waits
    /// for), then checks for the next one. Failures are logged only.
    /// </summary>
    private static async Task RunLauncherUpdateAsync(IServiceProvider services, string[] args)
    {
        try
        {
            var updates = services.GetRequiredService<LauncherUpdateService>();
            // Marked first, so a failing success alert cannot make the apply host roll back.
            if (LauncherUpdateHealth.IsUpdateConfirmationLaunch(args))
            {
                LauncherUpdateHealth.MarkHealthy(updates.HealthFilePath);
            }

            var completion = await services.GetRequiredService<LauncherUpdateCompletionService>()
                .TryConsumeAsync(args, LauncherUpdateService.CurrentVersion);
            if (completion is not null)
            {
                services.GetRequiredService<ILauncherNotificationService>()
                    .ShowLauncherUpdateSuccess(completion.PreviousVersion, completion.Version, completion.ReleaseNotes);
            }

            await updates.CheckAndApplyAsync();
        }
        catch (Exception exception)
        {
            Log.Error(exception, "Launcher update failed.");
        }
    }

    private void HookUnhandledExceptions()
    {
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        // Handled keeps the launcher running after a failure in a UI handler.
        e.Handled = true;
        Log.Error(e.Exception, "Unhandled exception on the UI thread.");
        ShowCrash(e.Exception.Message, waitForClose: false);
    }

    private void OnDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        var exception = e.ExceptionObject as Exception;
        Log.Fatal(exception, "Unhandled exception (terminating: {IsTerminating}).", e.IsTerminating);
        // When the process is about to end, the alert is awaited so the user can read it first.
        ShowCrash(exception?.Message ?? e.ExceptionObject?.ToString() ?? "Unknown error.", waitForClose: e.IsTerminating);
        if (e.IsTerminating)
        {
            Log.CloseAndFlush();
        }
    }

    private void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        e.SetObserved();
        Log.Error(e.Exception, "Unobserved task exception.");
        ShowCrash(e.Exception.GetBaseException().Message, waitForClose: false);
    }

    /// <summary>
    /// Shows the crash alert on the UI thread. Failures to show it are logged and swallowed so the
    /// crash handlers never throw themselves.
    /// </summary>
    private void ShowCrash(string message, bool waitForClose)
    {
        var notifications = _host?.Services.GetService<ILauncherNotificationService>();
        if (notifications is null)
        {
            return;
        }

        try
        {
            if (Dispatcher.CheckAccess())
            {
                notifications.ShowLauncherCrash(message);
            }
            else if (waitForClose)
            {
                Dispatcher.Invoke(() => notifications.ShowLauncherCrash(message));
            }
            else
            {
                Dispatcher.InvokeAsync(() => notifications.ShowLauncherCrash(message));
            }
        }
        catch (Exception exception)
        {
            Log.Error(exception, "Could not show the crash alert.");
        }
    }
}
