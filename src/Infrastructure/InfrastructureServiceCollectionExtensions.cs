/*
 * Registers the infrastructure services with the dependency-injection container, all as
 * singletons, and returns the same collection so calls can be chained. Because each service exists
 * once per container, the SemaphoreSlim gates inside services such as the instance and backup
 * services order calls across the whole app. Three concrete classes are registered by their own
 * type and then forwarded to their interfaces, so the class and its interfaces resolve to one
 * shared object.
 */
using Microsoft.Extensions.DependencyInjection;
using NovaLauncher.Application.Interfaces;
using NovaLauncher.Infrastructure.Accounts;
using NovaLauncher.Infrastructure.Catalog;
using NovaLauncher.Infrastructure.Downloads;
using NovaLauncher.Infrastructure.Files;
using NovaLauncher.Infrastructure.Gpu;
using NovaLauncher.Infrastructure.Instances;
using NovaLauncher.Infrastructure.Java;
using NovaLauncher.Infrastructure.Settings;
using NovaLauncher.Infrastructure.Updates;

namespace NovaLauncher.Infrastructure;

public static class InfrastructureServiceCollectionExtensions
{
    public static IServiceCollection AddNovaLauncherInfrastructure(this IServiceCollection services)
    {
        // One HttpClient built by the container is shared by every service that takes one.
        services.AddSingleton<HttpClient>();
        services.AddSingleton<IAppDataService, AppDataService>();
        services.AddSingleton<ISettingsService, SettingsService>();
        services.AddSingleton<IAuthenticationService, AuthenticationService>();
        services.AddSingleton<JavaRuntimeService>();
        // Both interfaces forward to the concrete singleton above, so code asking for either
        // interface gets the same object as code asking for JavaRuntimeService;
        // AddSingleton<IJavaRuntimeService, JavaRuntimeService>() would instead build a second
        // instance.
        services.AddSingleton<IJavaRuntimeService>(provider => provider.GetRequiredService<JavaRuntimeService>());
        services.AddSingleton<IJavaRuntimeRepository>(provider => provider.GetRequiredService<JavaRuntimeService>());
        services.AddSingleton<IGpuPreferenceService, GpuPreferenceService>();
        services.AddSingleton<IInstanceBackupService, InstanceBackupService>();
        services.AddSingleton<IInstanceWorkflowService, InstanceWorkflowService>();
        services.AddSingleton<IMinecraftVersionCatalogService, MinecraftVersionCatalogService>();
        services.AddSingleton<IModLoaderCatalogService, ModLoaderCatalogService>();
        services.AddSingleton<DownloadQueueService>();
        // Forwarded the same way, so the interface and the concrete type resolve to one object.
        services.AddSingleton<IDownloadQueueService>(provider => provider.GetRequiredService<DownloadQueueService>());
        services.AddSingleton<IModrinthClient, Community.ModrinthClient>();
        services.AddSingleton<ICurseForgeClient, Community.CurseForgeClient>();
        services.AddSingleton<ICommunityProjectSearchService, Community.CommunityProjectSearchService>();
        services.AddSingleton<IContentTranslationService, Community.ContentTranslationService>();
        services.AddSingleton<LauncherUpdateFeedClient>();
        services.AddSingleton<IWorldManagerService, Worlds.WorldManagerService>();
        services.AddSingleton<IServerProfileService, Servers.ServerProfileService>();
        services.AddSingleton<ICrashRecoveryService, CrashRecovery.CrashRecoveryService>();
        services.AddSingleton<IModInstallationService, Content.ModInstallationService>();
        services.AddSingleton<IResourcePackInstallationService, Content.ResourcePackInstallationService>();
        services.AddSingleton<IShaderPackInstallationService, Content.ShaderPackInstallationService>();
        services.AddSingleton<Launching.GameInstallService>();
        services.AddSingleton<IPlayWorkflowService, Launching.PlayWorkflowService>();
        services.AddSingleton<Modpacks.ModpackService>();
        // One ModpackService serves both the concrete type and IModpackService.
        services.AddSingleton<IModpackService>(provider => provider.GetRequiredService<Modpacks.ModpackService>());
        services.AddSingleton<ICommunityModpackInstallationService, Modpacks.CommunityModpackInstallationService>();
        return services;
    }
}
