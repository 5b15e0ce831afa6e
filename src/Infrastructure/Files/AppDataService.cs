using NovaLauncher.Application.Interfaces;
using NovaLauncher.Application.Models;

namespace NovaLauncher.Infrastructure.Files;

/// <summary>
/// Owns the launcher's data root (%LOCALAPPDATA%\NovaLauncher) and the folders under it.
/// </summary>
public sealed class AppDataService : IAppDataService
{
    private const string DataFolderName = "NovaLauncher";

    public AppDataService()
        : this(CreatePaths())
    {
    }

    public AppDataService(AppPaths paths)
    {
        Paths = paths;
        Directory.CreateDirectory(paths.RootDirectory);
        Directory.CreateDirectory(paths.ConfigDirectory);
        Directory.CreateDirectory(paths.LogsDirectory);
        Directory.CreateDirectory(paths.SharedDirectory);
        Directory.CreateDirectory(paths.InstancesDirectory);
    }

    public AppPaths Paths { get; }

    public static AppPaths CreatePaths() =>
        CreatePaths(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), DataFolderName));

    public static AppPaths CreatePaths(string rootDirectory)
    {
        var configDirectory = Path.Combine(rootDirectory, "config");
        return new AppPaths(
            rootDirectory,
            configDirectory,
            Path.Combine(rootDirectory, "logs"),
            Path.Combine(rootDirectory, "shared"),
            Path.Combine(rootDirectory, "instances"),
            Path.Combine(configDirectory, "logging.json"));
    }

    /// <summary>
    /// Earlier builds kept their data in the roaming profile. When that folder exists and the local
    /// data root does not, the folder is moved, so the paths created afterwards find the old data.
    /// </summary>
    public static void MigrateLegacyDataRootIfNeeded()
    {
        var legacyRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), DataFolderName);
        var currentRoot = CreatePaths().RootDirectory;
        if (string.Equals(Path.GetFullPath(legacyRoot), Path.GetFullPath(currentRoot), StringComparison.OrdinalIgnoreCase)
            || !Directory.Exists(legacyRoot)
            || Directory.Exists(currentRoot))
        {
            return;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(currentRoot)!);
        try
        {
            Directory.Move(legacyRoot, currentRoot);
        }
        catch (IOException)
        {
            // Another volume: copy, then remove the old folder.
            FileSystemHelpers.CopyDirectory(legacyRoot, currentRoot);
            Directory.Delete(legacyRoot, recursive: true);
        }
    }
}
