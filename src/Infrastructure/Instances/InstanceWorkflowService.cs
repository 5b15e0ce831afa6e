/*
 * Creates, lists, edits and deletes game instances, all kept in one JSON document that also
 * records which instance is selected. Every change reads the whole document, edits it in memory
 * and writes it back, holding one semaphore from read to write so two changes cannot overwrite
 * each other. A change of Minecraft version or loader type counts as risky: the analysis lists the
 * instance's enabled mods, and the update first asks the backup service for a world backup.
 * Creating an instance also creates its game folder, and deleting removes the folder before the
 * record.
 */
using NovaLauncher.Application.Interfaces;
using NovaLauncher.Application.Models;
using NovaLauncher.Domain.Entities;
using NovaLauncher.Domain.Enums;
using NovaLauncher.Infrastructure.Files;

namespace NovaLauncher.Infrastructure.Instances;

/// <summary>
/// Keeps the instance records and the launcher-wide selected instance in instances.json in the
/// config directory. Each instance owns the folder {InstancesDirectory}/{id:N}, with its game files
/// in the minecraft subfolder and the mods recorded for it in installed-mods.json. Reads take no
/// lock, as the store replaces the file whole; each change holds the gate from its read to its write.
/// </summary>
public sealed class InstanceWorkflowService(
    IAppDataService appDataService,
    IInstanceBackupService backupService) : IInstanceWorkflowService
{
    private const string GameFolderName = "minecraft";
    private const string InstalledModsFileName = "installed-mods.json";

    /// <summary>
    /// The store's own lock covers a single read or write; the gate below is what spans a
    /// read-modify-write.
    /// </summary>
    private readonly JsonFileStore<InstanceStoreDocument> _store = new(Path.Combine(appDataService.Paths.ConfigDirectory, "instances.json"));
    private readonly SemaphoreSlim _gate = new(1, 1);

    public async Task<MinecraftInstance?> GetSelectedAsync(CancellationToken cancellationToken = default)
    {
        var document = await ReadDocumentAsync(cancellationToken).ConfigureAwait(false);
        // A selected id whose instance has since been removed gives null, not an error.
        return document.SelectedInstanceId is { } selectedId
            ? document.Instances.FirstOrDefault(instance => instance.Id == selectedId)
            : null;
    }

    public async Task<IReadOnlyList<InstanceSummary>> GetInstancesAsync(
        string searchText,
        LoaderType? loaderType,
        CancellationToken cancellationToken = default)
    {
        var document = await ReadDocumentAsync(cancellationToken).ConfigureAwait(false);
        // A null or blank search matches everything; otherwise name, version, loader text and
        // description are searched ignoring case, so fab finds an instance whose loader text
        // starts with Fab.
        var search = searchText?.Trim() ?? string.Empty;
        // The loader filter and the search combine with AND, and results keep the order stored in
        // the document.
        return document.Instances
            .Where(instance => loaderType is null || instance.LoaderType == loaderType)
            .Where(instance => search.Length == 0 || Matches(instance, search))
            .Select(instance => new InstanceSummary(
                instance.Id,
                instance.Name,
                instance.MinecraftVersion,
                instance.LoaderType,
                FormatLoader(instance),
                instance.Status,
                instance.CreatedAt,
                instance.LastPlayedAt,
                instance.IsFavorite))
            .ToList();
    }

    public async Task<MinecraftInstance?> GetByIdAsync(Guid instanceId, CancellationToken cancellationToken = default)
    {
        var document = await ReadDocumentAsync(cancellationToken).ConfigureAwait(false);
        return document.Instances.FirstOrDefault(instance => instance.Id == instanceId);
    }

    public async Task<MinecraftInstance> CreateAsync(
        InstanceCreateRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Validation runs before waiting on the gate, so bad input fails at once with the
        // user-facing message.
        var name = RequireText(request.Name, "Enter a name for the instance.");
        var minecraftVersion = RequireText(request.MinecraftVersion, "Choose a Minecraft version for the instance.");

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var document = await ReadDocumentAsync(cancellationToken).ConfigureAwait(false);
            var id = Guid.NewGuid();
            // The folder is named by the new id, so it cannot clash with another instance's
            // folder.
            var instanceDirectory = GetInstanceDirectory(id);
            var instance = new MinecraftInstance
            {
                Id = id,
                Name = name,
                MinecraftVersion = minecraftVersion,
                LoaderType = request.LoaderType,
                LoaderVersion = NormalizeLoaderVersion(request.LoaderType, request.LoaderVersion),
                Description = request.Description?.Trim() ?? string.Empty,
                GameDirectory = Path.Combine(instanceDirectory, GameFolderName),
                Status = InstanceStatus.NotInstalled,
                CreatedAt = DateTimeOffset.UtcNow
            };

            // The folder is made before the record is written, so a record is saved only once its
            // folder exists.
            Directory.CreateDirectory(instance.GameDirectory);
            try
            {
                document.Instances.Add(instance);
                await _store.WriteAsync(document, cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                // The record was not saved, so the new folder would belong to nothing.
                FileSystemHelpers.DeleteDirectory(instanceDirectory);
                throw;
            }

            return instance;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SelectAsync(Guid instanceId, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var document = await ReadDocumentAsync(cancellationToken).ConfigureAwait(false);
            // Throws when the id is unknown, so a missing instance is never selected.
            _ = FindOrThrow(document, instanceId);
            // Selecting the instance that is already selected skips the write.
            if (document.SelectedInstanceId == instanceId)
            {
                return;
            }

            document.SelectedInstanceId = instanceId;
            await _store.WriteAsync(document, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<InstanceUpdateAnalysis> AnalyzeUpdateAsync(
        Guid instanceId,
        InstanceUpdateRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Same checks as UpdateAsync, so the analysis rejects what the update would reject.
        ValidateUpdate(request);

        var instance = await GetByIdAsync(instanceId, cancellationToken).ConfigureAwait(false) ?? throw MissingInstance(instanceId);
        var targetVersion = request.MinecraftVersion.Trim();
        var risky = IsRiskyChange(instance, targetVersion, request.LoaderType);
        // Every enabled mod is listed when the change is risky; a change of loader version alone
        // leaves the list empty.
        IReadOnlyList<string> incompatibleMods = risky
            ? await ReadEnabledModNamesAsync(instanceId, cancellationToken).ConfigureAwait(false)
            : [];

        return new InstanceUpdateAnalysis(
            risky,
            instance.MinecraftVersion,
            targetVersion,
            instance.LoaderType,
            request.LoaderType,
            incompatibleMods);
    }

    public async Task<MinecraftInstance> UpdateAsync(
        Guid instanceId,
        InstanceUpdateRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        ValidateUpdate(request);
        var targetVersion = request.MinecraftVersion.Trim();

        // Read without the gate, only to decide on the backup; a record deleted before the gate is
        // taken makes FindOrThrow below throw.
        var current = await GetByIdAsync(instanceId, cancellationToken).ConfigureAwait(false)
            ?? throw MissingInstance(instanceId);
        // If the backup throws, the update is not made; a null result, as for an instance with no
        // worlds, lets it go on.
        if (IsRiskyChange(current, targetVersion, request.LoaderType))
        {
            // The restore point is made outside the lock, so zipping large worlds does not block
            // the other instance calls; the record is read again below.
            await backupService.CreateWorldBackupAsync(current, "before profile change", cancellationToken).ConfigureAwait(false);
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var document = await ReadDocumentAsync(cancellationToken).ConfigureAwait(false);
            var instance = FindOrThrow(document, instanceId);
            // Compared after normalizing, so a vanilla instance stays installed whatever loader
            // version text the request carries.
            var loaderVersion = NormalizeLoaderVersion(request.LoaderType, request.LoaderVersion);
            // Installed game files belong to the old version and loader, so they have to be
            // installed again after either changes.
            if (!string.Equals(instance.MinecraftVersion, targetVersion, StringComparison.OrdinalIgnoreCase)
                || instance.LoaderType != request.LoaderType
                || !string.Equals(instance.LoaderVersion, loaderVersion, StringComparison.OrdinalIgnoreCase))
            {
                instance.Status = InstanceStatus.NotInstalled;
            }

            // Changing only the name, description or Java runtime leaves the status as it was.
            instance.Name = request.Name.Trim();
            instance.MinecraftVersion = targetVersion;
            instance.LoaderType = request.LoaderType;
            instance.LoaderVersion = loaderVersion;
            instance.Description = request.Description?.Trim() ?? string.Empty;
            instance.JavaRuntimeId = request.JavaRuntimeId;
            await _store.WriteAsync(document, cancellationToken).ConfigureAwait(false);
            return instance;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task DeleteConfigurationAsync(Guid instanceId, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var document = await ReadDocumentAsync(cancellationToken).ConfigureAwait(false);
            // The files go first: when a file is in use the delete fails and the record stays, so
            // the user can try again.
            FileSystemHelpers.DeleteDirectory(GetInstanceDirectory(instanceId));

            // An unknown id is not an error: the folder delete does nothing for a missing folder,
            // nothing is removed and no write happens.
            var removed = document.Instances.RemoveAll(instance => instance.Id == instanceId) > 0;
            var wasSelected = document.SelectedInstanceId == instanceId;
            if (wasSelected)
            {
                document.SelectedInstanceId = null;
            }

            if (removed || wasSelected)
            {
                // The folder is already gone at this point, so cancellation is not honoured; a
                // cancelled write would leave a record pointing at deleted files.
                await _store.WriteAsync(document, CancellationToken.None).ConfigureAwait(false);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Both go through ChangeAsync, so an unknown id throws and the change is written under the
    /// gate.
    /// </summary>
    public Task SetStatusAsync(Guid instanceId, InstanceStatus status, CancellationToken cancellationToken = default) =>
        ChangeAsync(instanceId, instance => instance.Status = status, cancellationToken);

    public Task MarkPlayedAsync(Guid instanceId, CancellationToken cancellationToken = default) =>
        ChangeAsync(instanceId, instance => instance.LastPlayedAt = DateTimeOffset.UtcNow, cancellationToken);

    private async Task ChangeAsync(
        Guid instanceId,
        Action<MinecraftInstance> change,
        CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var document = await ReadDocumentAsync(cancellationToken).ConfigureAwait(false);
            // The change runs on the record inside the freshly read document, so it applies to
            // current data rather than to a copy the caller holds.
            change(FindOrThrow(document, instanceId));
            await _store.WriteAsync(document, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<InstanceStoreDocument> ReadDocumentAsync(CancellationToken cancellationToken)
    {
        // A missing file gives an empty document with no selection.
        var document = await _store.ReadAsync(cancellationToken).ConfigureAwait(false) ?? new InstanceStoreDocument();
        // JSON with instances set to null deserializes to a null list; this spares every caller a
        // null check.
        document.Instances ??= [];
        return document;
    }

    private async Task<IReadOnlyList<string>> ReadEnabledModNamesAsync(
        Guid instanceId,
        CancellationToken cancellationToken)
    {
        // The mod list lives in the instance folder, beside the minecraft folder rather than
        // inside it.
        var store = new JsonFileStore<List<InstalledMod>>(Path.Combine(GetInstanceDirectory(instanceId), InstalledModsFileName));
        var mods = await store.ReadAsync(cancellationToken).ConfigureAwait(false) ?? [];
        // Names fall back to the file name; blank results are dropped and duplicates removed
        // ignoring case, so two mods both named Example appear once.
        return mods
            .Where(mod => mod.IsEnabled)
            .Select(mod => string.IsNullOrWhiteSpace(mod.Name) ? mod.FileName : mod.Name)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Parent of GameDirectory for instances made here, so deleting it removes the game files and
    /// installed-mods.json together.
    /// </summary>
    private string GetInstanceDirectory(Guid instanceId) =>
        Path.Combine(appDataService.Paths.InstancesDirectory, instanceId.ToString("N"));

    /// <summary>
    /// Only the Minecraft version (ignoring case) and the loader type count; a new loader version
    /// for the same loader is not risky.
    /// </summary>
    private static bool IsRiskyChange(MinecraftInstance instance, string targetVersion, LoaderType targetLoader) =>
        !string.Equals(instance.MinecraftVersion, targetVersion, StringComparison.OrdinalIgnoreCase)
        || instance.LoaderType != targetLoader;

    private static bool Matches(MinecraftInstance instance, string search) =>
        Contains(instance.Name, search)
        || Contains(instance.MinecraftVersion, search)
        || Contains(FormatLoader(instance), search)
        || Contains(instance.Description, search);

    private static bool Contains(string? value, string search) =>
        value is not null && value.Contains(search, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Vanilla, or a loader with no version, shows just the type name; otherwise the type name, a
    /// space and the version.
    /// </summary>
    private static string FormatLoader(MinecraftInstance instance) =>
        instance.LoaderType == LoaderType.Vanilla || string.IsNullOrWhiteSpace(instance.LoaderVersion)
            ? instance.LoaderType.ToString()
            : $"{instance.LoaderType} {instance.LoaderVersion}";

    /// <summary>
    /// Vanilla has no loader version and blank text becomes null, so stored loader versions are
    /// either null or trimmed text.
    /// </summary>
    private static string? NormalizeLoaderVersion(LoaderType loaderType, string? loaderVersion) =>
        loaderType == LoaderType.Vanilla || string.IsNullOrWhiteSpace(loaderVersion) ? null : loaderVersion.Trim();

    private static void ValidateUpdate(InstanceUpdateRequest request)
    {
        RequireText(request.Name, "Enter a name for the instance.");
        RequireText(request.MinecraftVersion, "Choose a Minecraft version for the instance.");
    }

    // No parameter name is passed, so the message shown to the user has no "(Parameter ...)" tail.
    private static string RequireText(string? value, string message) =>
        string.IsNullOrWhiteSpace(value) ? throw new ArgumentException(message) : value.Trim();

    private static MinecraftInstance FindOrThrow(InstanceStoreDocument document, Guid instanceId) =>
        document.Instances.FirstOrDefault(instance => instance.Id == instanceId) ?? throw MissingInstance(instanceId);

    /// <summary>
    /// Returned, not thrown, so callers can use it in a throw expression.
    /// </summary>
    private static InvalidOperationException MissingInstance(Guid instanceId) =>
        new($"The instance {instanceId:N} no longer exists.");

    /// <summary>
    /// The whole contents of instances.json: the instance list and the selected id, which is null
    /// when nothing is selected.
    /// </summary>
    private sealed class InstanceStoreDocument
    {
        public List<MinecraftInstance> Instances { get; set; } = [];

        public Guid? SelectedInstanceId { get; set; }
    }
}
