/*
 * Builds the launcher's generic host. It first moves any old data root into place and makes sure
 * the user config directory exists. It then stacks the configuration sources, registers the app's
 * services, windows and view models, and sends all host logging to Serilog's static logger. The
 * Serilog lambda reads Serilog.Log.Logger when Build runs, so that logger should be set up before
 * Create is called.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NovaLauncher.Application.Interfaces;
using NovaLauncher.App.Localization;
using NovaLauncher.App.Navigation;
using NovaLauncher.App.Services;
using NovaLauncher.App.ViewModels;
using NovaLauncher.App.Views;
using NovaLauncher.Infrastructure;
using NovaLauncher.Infrastructure.Configuration;
using NovaLauncher.Infrastructure.Files;
using Serilog;

namespace NovaLauncher.App.Bootstrapper;

public static class ApplicationHost
{
    public static IHost Create(string[] args)
    {
        // Runs before the paths are computed and before any settings file is read from them.
        AppDataService.MigrateLegacyDataRootIfNeeded();

        var paths = AppDataService.CreatePaths();
        // Ensures the user config directory exists before JSON sources inside it are attached with
        // reloadOnChange.
        Directory.CreateDirectory(paths.ConfigDirectory);

        return Host.CreateDefaultBuilder(args)
            .ConfigureAppConfiguration(configuration =>
            {
                // Later sources override earlier ones. The appsettings.json beside the executable
                // is overridden by the user copy, then by the logging file, then by prefixed
                // environment variables. The prefix is stripped, so NOVA_LAUNCHER_Launcher__X
                // becomes Launcher:X. These are added after the defaults from
                // CreateDefaultBuilder, so they win over those too.
                configuration.AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"), optional: true, reloadOnChange: true);
                configuration.AddJsonFile(Path.Combine(paths.ConfigDirectory, "appsettings.json"), optional: true, reloadOnChange: true);
                configuration.AddJsonFile(paths.LoggingFile, optional: true, reloadOnChange: true);
                configuration.AddEnvironmentVariables("NOVA_LAUNCHER_");
                // Added last, so a key set under both prefixes takes the NORMEVEX_LAUNCHER_ value.
                configuration.AddEnvironmentVariables("NORMEVEX_LAUNCHER_");
            })
            .ConfigureServices((context, services) =>
            {
                // Binds the "Launcher" section to LauncherOptions. With reloadOnChange,
                // IOptionsMonitor consumers see later edits.
                services.Configure<LauncherOptions>(context.Configuration.GetSection("Launcher"));
                services.AddNovaLauncherInfrastructure();
                services.AddSingleton<IThemeService, Themes.WpfThemeService>();
                services.AddSingleton<ILocalizationService, WpfLocalizationService>();
                services.AddSingleton<INavigationService, NavigationService>();
                services.AddSingleton<ILauncherWindowService, LauncherWindowService>();
                services.AddSingleton<ILauncherNotificationService, LauncherNotificationService>();
                services.AddSingleton<ILauncherTaskService, LauncherTaskService>();
                services.AddSingleton<LauncherUpdateStatusService>();
                services.AddSingleton<CrashRecoveryTextFormatter>();
                services.AddSingleton<StartupMaintenanceService>();
                services.AddSingleton<LauncherSelfUpdateService>();
                services.AddSingleton<LauncherUpdateCompletionService>();
                services.AddSingleton<LauncherUpdateService>();
                // Singletons keep one instance and its state for the host's lifetime. Transient
                // registrations hand out a fresh instance on each resolve.
                services.AddSingleton<MainWindow>();
                services.AddSingleton<MainWindowViewModel>();
                services.AddTransient<FirstRunWindow>();
                services.AddTransient<FirstRunViewModel>();
                services.AddSingleton<HomeViewModel>();
                services.AddTransient<LibraryViewModel>();
                services.AddTransient<ModsViewModel>();
                services.AddSingleton<ModpacksViewModel>();
                services.AddTransient<ResourcePacksViewModel>();
                services.AddTransient<ShaderPacksViewModel>();
                services.AddTransient<WorldsViewModel>();
                services.AddTransient<ServersViewModel>();
                services.AddSingleton<ModLibrariesViewModel>();
                services.AddTransient<ModLibraryItemDetailsViewModel>();
                services.AddTransient<DownloadsViewModel>();
                services.AddTransient<AccountsViewModel>();
                services.AddTransient<SettingsViewModel>();
            })
            .ConfigureLogging(logging =>
            {
                // Drops the default providers so Serilog is the only sink. With dispose: false,
                // flushing and disposing Log.Logger is left to the caller.
                logging.ClearProviders();
                logging.AddSerilog(Serilog.Log.Logger, dispose: false);
            })
            .Build();
    }
}
