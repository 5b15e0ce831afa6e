/*
 * Builds a dependency injection container for tests from the launcher's own infrastructure
 * registration plus the App services and view models. Its data root is a fresh random folder under
 * the temp path. An optional StubServer supplies the Launcher configuration section, and an
 * optional configure callback runs last so a test can override any registration. WaitUntilAsync
 * polls for state set by loads that are not awaited, and Dispose releases the provider before
 * deleting the data root.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using NovaLauncher.App.Localization;
using NovaLauncher.App.Navigation;
using NovaLauncher.App.Services;
using NovaLauncher.App.ViewModels;
using NovaLauncher.Application.Interfaces;
using NovaLauncher.Application.Models;
using NovaLauncher.Domain.Entities;
using NovaLauncher.Domain.Enums;
using NovaLauncher.Infrastructure;
using NovaLauncher.Infrastructure.Configuration;
using NovaLauncher.Infrastructure.Files;
using NovaLauncher.Stubs;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NovaLauncher.Tests;

/// <summary>
/// The program's own registrations (AddNovaLauncherInfrastructure and the App services that run
/// without WPF) over a data root of its own in the temp folder.
/// </summary>
internal sealed class TestServices : IDisposable
{
    public TestServices(StubServer? stub = null, Action<IServiceCollection>? configure = null)
    {
        // A new GUID for each instance keeps the data roots of different tests apart.
        Root = Path.Combine(Path.GetTempPath(), "nova-launcher-tests", Guid.NewGuid().ToString("N"));
        var services = new ServiceCollection();
        services.AddLogging();
        // Bound as ApplicationHost binds it: the Launcher section, here pointed at the stub.
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection((stub is null ? [] : StubServer.LauncherSettings(stub.BaseUrl))
                .Select(setting => new KeyValuePair<string, string?>("Launcher:" + setting.Name, setting.Value)))
            .Build();
        services.Configure<LauncherOptions>(configuration.GetSection("Launcher"));
        services.AddNovaLauncherInfrastructure();
        // Registered after AddNovaLauncherInfrastructure, so if that call also registers
        // IAppDataService, this later registration wins when resolved.
        services.AddSingleton<IAppDataService>(new AppDataService(AppDataService.CreatePaths(Root)));
        // As ApplicationHost registers them, less the windows and the WPF theme service.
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
        services.AddSingleton<MainWindowViewModel>();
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
        // Runs after every default registration, and the container resolves the last registration
        // for a service, so a test's replacement takes effect.
        configure?.Invoke(services);
        Provider = services.BuildServiceProvider();
    }

    public string Root { get; }

    public ServiceProvider Provider { get; }

    public T Get<T>() where T : notnull => Provider.GetRequiredService<T>();

    /// <summary>
    /// Creates an instance and makes it the selected one.
    /// </summary>
    public async Task<MinecraftInstance> CreateSelectedInstanceAsync(
        string name,
        string minecraftVersion,
        LoaderType loader = LoaderType.Vanilla,
        string? loaderVersion = null)
    {
        var instances = Get<IInstanceWorkflowService>();
        var instance = await instances.CreateAsync(new InstanceCreateRequest(name, minecraftVersion, loader, loaderVersion, string.Empty));
        // Selecting the instance right after creating it lets pages that work on the selected
        // instance, such as Worlds, pick it up.
        await instances.SelectAsync(instance.Id);
        return instance;
    }

    /// <summary>
    /// View models start some loads without awaiting them; this waits for their outcome.
    /// </summary>
    public static async Task WaitUntilAsync(Func<bool> condition)
    {
        // Polls every 10 ms for up to 3000 attempts, about 30 seconds plus the time the checks
        // take, and fails with the message if the condition is still false.
        for (var attempt = 0; !condition(); attempt++)
        {
            Assert.True(attempt < 3000, "The condition was not met in time.");
            await Task.Delay(10);
        }
    }

    public void Dispose()
    {
        // Disposes the provider first, which disposes the singletons it created, before the folder
        // is removed.
        Provider.Dispose();
        try
        {
            Directory.Delete(Root, recursive: true);
        }
        catch (IOException)
        {
        }
    }
}

/// <summary>
/// Records the theme calls; the real theme service swaps WPF resource dictionaries, which do not
/// load on Linux.
/// </summary>
internal sealed class RecordingThemeService : IThemeService
{
    /// <summary>
    /// Each theme call appends a prefixed entry, so tests can compare both order and values, for
    /// example theme:Light then scheme:ocean.
    /// </summary>
    public List<string> Applied { get; } = [];

    public Task ApplyThemeAsync(
        NovaLauncher.Application.Models.LauncherThemeMode themeMode,
        CancellationToken cancellationToken = default)
    {
        Applied.Add("theme:" + themeMode);
        return Task.CompletedTask;
    }

    public Task ApplyColorSchemeAsync(string colorScheme, CancellationToken cancellationToken = default)
    {
        Applied.Add("scheme:" + colorScheme);
        return Task.CompletedTask;
    }
}
