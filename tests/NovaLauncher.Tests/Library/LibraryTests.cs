/*
 * Tests the library page. It covers loading versions, creating instances with their loader version
 * lists, search and loader filters, selection, a loader change that waits for confirmation and
 * makes a restore point, deletion, a race between detail lookups, and the built-in version list
 * used when the manifest cannot be reached. HeldLookups wraps the real instance service and holds
 * lookups for one id until released. This lets a test finish a newer selection before an older
 * lookup returns.
 */
using Microsoft.Extensions.DependencyInjection;
using NovaLauncher.App.ViewModels;
using NovaLauncher.Application.Interfaces;
using NovaLauncher.Application.Models;
using NovaLauncher.Domain.Entities;
using NovaLauncher.Domain.Enums;
using NovaLauncher.Infrastructure.Files;
using NovaLauncher.Stubs;

namespace NovaLauncher.Tests.Library;

public sealed class LibraryTests
{
    [Fact]
    public void Library_CreatesFindsSelectsChangesLoaderWithRestorePoint_AndDeletes() => AsyncContext.Run(async () =>
    {
        using var stub = StubServer.Start();
        using var services = new TestServices(stub);
        var instances = services.Get<IInstanceWorkflowService>();
        var library = services.Get<LibraryViewModel>();
        await library.EnsureInitializedAsync();
        Assert.Contains(library.MinecraftVersions, version => version.Id == "1.21.4");
        // Snapshots are left out of the version list.
        Assert.DoesNotContain(library.MinecraftVersions, version => version.ReleaseType == "snapshot");

        library.NewInstanceName = "Skyblock";
        // Quick changes start overlapping loads: only the newest (Fabric) fills the list and picks the default.
        library.NewLoaderType = LoaderType.Forge;
        library.NewMinecraftVersion = "1.20.1";
        library.NewLoaderType = LoaderType.Fabric;
        // The page loads loader versions in the background, so the test waits until Fabric's
        // default version 0.16.10 is chosen.
        await TestServices.WaitUntilAsync(() => library.NewLoaderVersion == "0.16.10");
        await library.CreateInstanceCommand.ExecuteAsync(null);
        // The list must equal the stub's Fabric loaders in the same order, showing that no earlier
        // Forge load overwrote it.
        Assert.Equal(
            VersionMetadataRoutes.FabricLoaders.Select(loader => loader.Version),
            library.NewLoaderVersions.Select(option => option.Version));
        library.NewInstanceName = "Creative";
        // Only the name and loader change; the other new-instance fields carry over from the first
        // creation.
        library.NewLoaderType = LoaderType.Vanilla;
        await library.CreateInstanceCommand.ExecuteAsync(null);
        Assert.Equal(2, library.Instances.Count);
        var skyblock = library.Instances.Single(instance => instance.Name == "Skyblock");
        Assert.Equal("Fabric 0.16.10", skyblock.LoaderDisplay);

        library.SearchText = "sky";
        // Search and filter changes are applied in the background, hence each wait.
        await TestServices.WaitUntilAsync(() => library.Instances.Count == 1);
        library.SearchText = string.Empty;
        await TestServices.WaitUntilAsync(() => library.Instances.Count == 2);
        library.SelectedLoaderFilter = library.LoaderFilters.Single(filter => filter.LoaderType == LoaderType.Vanilla);
        await TestServices.WaitUntilAsync(() => library.Instances.Count == 1 && library.Instances[0].Name == "Creative");
        // The first loader filter shows every instance, as the count of two below confirms.
        library.SelectedLoaderFilter = library.LoaderFilters[0];
        await TestServices.WaitUntilAsync(() => library.Instances.Count == 2);

        library.SelectedInstance = library.Instances.Single(instance => instance.Name == "Skyblock");
        // Selecting through the command stores the selection in the service, which
        // GetSelectedAsync then returns.
        await library.SelectCommand.ExecuteAsync(null);
        var selected = await instances.GetSelectedAsync();
        Assert.Equal(skyblock.Id, selected!.Id);

        // A recorded mod and a world: the loader change must name the mod and back up the world.
        var instanceFolder = Path.GetDirectoryName(selected.GameDirectory)!;
        // The mod record is written straight into the instance folder so that the confirmation has
        // a mod to name.
        await new JsonFileStore<List<InstalledMod>>(Path.Combine(instanceFolder, "installed-mods.json"))
            .WriteAsync([new InstalledMod { Name = "Sodium", FileName = "sodium.jar" }]);
        Directory.CreateDirectory(Path.Combine(selected.GameDirectory, "saves", "Island"));
        await File.WriteAllTextAsync(Path.Combine(selected.GameDirectory, "saves", "Island", "level.dat"), "world");
        // The edit fields fill in asynchronously from the selected instance.
        await TestServices.WaitUntilAsync(() => library.EditInstanceName == "Skyblock" && library.EditLoaderVersion == "0.16.10");
        library.EditLoaderType = LoaderType.Forge;
        // Changing the edit loader to Forge picks Forge's default version, 47.3.12.
        await TestServices.WaitUntilAsync(() => library.EditLoaderVersion == "47.3.12");

        // The first save only asks for confirmation: the instance is still Fabric afterwards.
        await library.SaveSelectedCommand.ExecuteAsync(null);
        Assert.True(library.IsChangeConfirmationPending);
        Assert.Contains("Sodium", library.ChangeConfirmationMessage);
        Assert.Equal(LoaderType.Fabric, (await instances.GetByIdAsync(skyblock.Id))!.LoaderType);

        // Confirming applies the change and creates exactly one managed backup with the restore
        // point reason.
        await library.ConfirmProfileChangeCommand.ExecuteAsync(null);
        Assert.False(library.IsChangeConfirmationPending);
        var changed = await instances.GetByIdAsync(skyblock.Id);
        Assert.Equal(LoaderType.Forge, changed!.LoaderType);
        Assert.Equal("47.3.12", changed.LoaderVersion);
        var restorePoint = Assert.Single(await services.Get<IInstanceBackupService>().GetManagedBackupsAsync(skyblock.Id));
        Assert.Equal("before profile change", restorePoint.Reason);

        library.SelectedInstance = library.Instances.Single(instance => instance.Id == skyblock.Id);
        // The delete command only asks for confirmation, and the confirm command deletes the
        // instance and its game directory.
        library.DeleteSelectedConfigurationCommand.Execute(null);
        await library.ConfirmDeleteSelectedConfigurationCommand.ExecuteAsync(null);
        Assert.Null(await instances.GetByIdAsync(skyblock.Id));
        Assert.False(Directory.Exists(changed.GameDirectory));
        Assert.Equal("Creative", Assert.Single(library.Instances).Name);
    });

    [Fact]
    public void Library_EditFieldsShowTheSelectedInstance_WhenAnEarlierLookupEndsLast() => AsyncContext.Run(async () =>
    {
        using var stub = StubServer.Start();
        using var services = new TestServices(stub);
        var instances = services.Get<IInstanceWorkflowService>();
        // Two Vanilla instances with no loader version, so the lookups are the only difference
        // between the two selections.
        var first = await instances.CreateAsync(new InstanceCreateRequest("First", "1.21.4", LoaderType.Vanilla, null, string.Empty));
        var second = await instances.CreateAsync(new InstanceCreateRequest("Second", "1.21.4", LoaderType.Vanilla, null, string.Empty));
        var lookups = new HeldLookups(instances);
        // ActivatorUtilities fills the other constructor parameters from the provider and uses
        // lookups for the instance service parameter.
        var library = ActivatorUtilities.CreateInstance<LibraryViewModel>(services.Provider, lookups);
        await library.EnsureInitializedAsync();
        // Selection is cleared so that choosing First below is a real change that starts a lookup.
        library.SelectedInstance = null;

        // First's details are still on their way when Second is selected and shown.
        lookups.HeldId = first.Id;
        library.SelectedInstance = library.Instances.Single(instance => instance.Id == first.Id);
        library.SelectedInstance = library.Instances.Single(instance => instance.Id == second.Id);
        await TestServices.WaitUntilAsync(() => library.EditInstanceName == "Second");
        // Releasing First's lookup and awaiting it lets the stale result arrive last; the edit
        // fields must still show Second.
        lookups.Release.SetResult();
        await lookups.Held!;
        Assert.Equal("Second", library.EditInstanceName);
    });

    [Fact]
    public void Library_FallsBackToBuiltInVersions_WhenTheCatalogIsUnreachable() => AsyncContext.Run(async () =>
    {
        int closedPort;
        // A stub is started and disposed only to get a port that nothing listens on any more.
        using (var stopped = StubServer.Start())
        {
            closedPort = stopped.Port;
        }

        // The manifest URL points at the closed port, so fetching the catalog fails.
        using var services = new TestServices(configure: s => s.Configure<NovaLauncher.Infrastructure.Configuration.LauncherOptions>(
            options => options.VersionManifestUrl = $"http://127.0.0.1:{closedPort}/mc/version_manifest_v2.json"));
        var library = services.Get<LibraryViewModel>();
        await library.EnsureInitializedAsync();

        // The built-in list has six versions, newest first, and the newest becomes the default for
        // new instances.
        Assert.Equal(["1.21.1", "1.20.1", "1.19.4", "1.18.2", "1.16.5", "1.12.2"], library.MinecraftVersions.Select(version => version.Id));
        Assert.Equal("1.21.1", library.NewMinecraftVersion);
    });
}

/// <summary>
/// The real instance service, except that the details of one instance wait until released, as
/// from a slow disk.
/// </summary>
internal sealed class HeldLookups(IInstanceWorkflowService inner) : IInstanceWorkflowService
{
    /// <summary>
    /// The instance whose lookups are held. Other ids go straight to the inner service.
    /// </summary>
    public Guid HeldId { get; set; }

    /// <summary>
    /// Completed by the test to let held lookups continue.
    /// </summary>
    public TaskCompletionSource Release { get; } = new();

    /// <summary>
    /// The most recent held lookup, or null if none has started. Each matching call replaces it.
    /// </summary>
    public Task<MinecraftInstance?>? Held { get; private set; }

    /// <summary>
    /// The assignment expression both records the held task and returns it.
    /// </summary>
    public Task<MinecraftInstance?> GetByIdAsync(Guid instanceId, CancellationToken cancellationToken = default) =>
        instanceId == HeldId ? Held = HoldAsync(instanceId, cancellationToken) : inner.GetByIdAsync(instanceId, cancellationToken);

    public Task<MinecraftInstance?> GetSelectedAsync(CancellationToken cancellationToken = default) =>
        inner.GetSelectedAsync(cancellationToken);

    public Task<IReadOnlyList<InstanceSummary>> GetInstancesAsync(
        string searchText,
        LoaderType? loaderType,
        CancellationToken cancellationToken = default) => inner.GetInstancesAsync(searchText, loaderType, cancellationToken);

    public Task<MinecraftInstance> CreateAsync(InstanceCreateRequest request, CancellationToken cancellationToken = default) =>
        inner.CreateAsync(request, cancellationToken);

    public Task SelectAsync(Guid instanceId, CancellationToken cancellationToken = default) =>
        inner.SelectAsync(instanceId, cancellationToken);

    public Task<InstanceUpdateAnalysis> AnalyzeUpdateAsync(
        Guid instanceId,
        InstanceUpdateRequest request,
        CancellationToken cancellationToken = default) => inner.AnalyzeUpdateAsync(instanceId, request, cancellationToken);

    public Task<MinecraftInstance> UpdateAsync(
        Guid instanceId,
        InstanceUpdateRequest request,
        CancellationToken cancellationToken = default) => inner.UpdateAsync(instanceId, request, cancellationToken);

    public Task DeleteConfigurationAsync(Guid instanceId, CancellationToken cancellationToken = default) =>
        inner.DeleteConfigurationAsync(instanceId, cancellationToken);

    public Task SetStatusAsync(Guid instanceId, InstanceStatus status, CancellationToken cancellationToken = default) =>
        inner.SetStatusAsync(instanceId, status, cancellationToken);

    public Task MarkPlayedAsync(Guid instanceId, CancellationToken cancellationToken = default) =>
        inner.MarkPlayedAsync(instanceId, cancellationToken);

    /// <summary>
    /// Waits for the release, then asks the inner service. The token only reaches the inner call,
    /// so canceling does not end the wait.
    /// </summary>
    private async Task<MinecraftInstance?> HoldAsync(Guid instanceId, CancellationToken cancellationToken)
    {
        await Release.Task;
        return await inner.GetByIdAsync(instanceId, cancellationToken);
    }
}
