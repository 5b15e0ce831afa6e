/*
 * Analyses the graphics setup and can open the Windows graphics settings page.
 */
using NovaLauncher.Application.Models;

namespace NovaLauncher.Application.Interfaces;

public interface IGpuPreferenceService
{
    Task<GpuAnalysisResult> AnalyzeAsync(CancellationToken cancellationToken = default);

    void OpenWindowsGraphicsSettings();
}
