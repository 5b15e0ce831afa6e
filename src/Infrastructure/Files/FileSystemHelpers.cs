namespace NovaLauncher.Infrastructure.Files;

/// <summary>
/// Folder copy and delete, and the check that keeps a path taken from a zip inside its target folder.
/// </summary>
internal static class FileSystemHelpers
{
    /// <summary>
    /// Deletes a folder and everything in it; a missing folder is left as it is.
    /// </summary>
    public static void DeleteDirectory(string path)
    {
        if (!Directory.Exists(path))
        {
            return;
        }

        // Read-only files would make the recursive delete fail.
        foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
        {
            File.SetAttributes(file, FileAttributes.Normal);
        }

        Directory.Delete(path, recursive: true);
    }

    public static void CopyDirectory(string source, string destination)
    {
        Directory.CreateDirectory(destination);
        foreach (var file in Directory.EnumerateFiles(source))
        {
            File.Copy(file, Path.Combine(destination, Path.GetFileName(file)), overwrite: true);
        }

        foreach (var directory in Directory.EnumerateDirectories(source))
        {
            CopyDirectory(directory, Path.Combine(destination, Path.GetFileName(directory)));
        }
    }

    /// <summary>
    /// The full path of <paramref name="relativePath" /> under <paramref name="root" />, or null when
    /// it leads outside the folder (a zip entry such as "../x" or an absolute path).
    /// </summary>
    public static string? ResolveInside(string root, string relativePath)
    {
        var fullRoot = Path.GetFullPath(root);
        if (!Path.EndsInDirectorySeparator(fullRoot))
        {
            fullRoot += Path.DirectorySeparatorChar;
        }

        var path = Path.GetFullPath(Path.Combine(fullRoot, relativePath));
        return path.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase) ? path : null;
    }
}
