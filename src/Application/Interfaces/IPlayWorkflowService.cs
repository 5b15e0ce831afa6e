using NovaLauncher.Application.Models;

namespace NovaLauncher.Application.Interfaces;

public interface IPlayWorkflowService
{
    Task LaunchSelectedAsync(IProgress<LaunchProgress> progress, MinecraftLaunchOptions options, CancellationToken cancellationToken = default);
}
