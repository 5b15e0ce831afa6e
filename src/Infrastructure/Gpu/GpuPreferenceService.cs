using System.Diagnostics;
using Microsoft.Win32;
using NovaLauncher.Application.Interfaces;
using NovaLauncher.Application.Models;

namespace NovaLauncher.Infrastructure.Gpu;

/// <summary>
/// Names the display adapters from the display-adapter device class in the registry and opens the
/// Windows graphics settings page.
/// </summary>
public sealed class GpuPreferenceService : IGpuPreferenceService
{
    private const string DisplayAdapterClassKey = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";

    public Task<GpuAnalysisResult> AnalyzeAsync(CancellationToken cancellationToken = default) => Task.Run(() =>
    {
        var names = new List<string>();
        if (OperatingSystem.IsWindows())
        {
            using var adapters = Registry.LocalMachine.OpenSubKey(DisplayAdapterClassKey);
            foreach (var subKeyName in adapters?.GetSubKeyNames() ?? [])
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    using var adapter = adapters!.OpenSubKey(subKeyName);
                    if (adapter?.GetValue("DriverDesc") is string name && !string.IsNullOrWhiteSpace(name) && !names.Contains(name))
                    {
                        names.Add(name);
                    }
                }
                catch (System.Security.SecurityException)
                {
                    // The "Properties" subkey is not readable by users; it holds no adapter.
                }
            }
        }

        return new GpuAnalysisResult(names);
    }, cancellationToken);

    public void OpenWindowsGraphicsSettings() =>
        Process.Start(new ProcessStartInfo("ms-settings:display-advancedgraphics") { UseShellExecute = true })?.Dispose();
}
