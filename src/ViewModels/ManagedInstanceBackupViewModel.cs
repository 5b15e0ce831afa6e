/*
 * Wraps a backup with a display name and formats its size for display.
 */
using NovaLauncher.Application.Models;

namespace NovaLauncher.App.ViewModels;

public sealed record ManagedInstanceBackupViewModel(
    ManagedInstanceBackup Backup,
    string DisplayName)
{
    /// <summary>
    /// Divides by 1024 twice, so 1572864 shows as 1.5 MB.
    /// </summary>
    public string SizeDisplay => $"{Backup.Size / 1024d / 1024d:0.0} MB";
}
