using NovaLauncher.Application.Models;
using NovaLauncher.Domain.Entities;

namespace NovaLauncher.Application.Interfaces;

public interface IAuthenticationService
{
    Task<IReadOnlyList<MinecraftAccount>> GetAccountsAsync(CancellationToken cancellationToken = default);

    Task<MinecraftAccount> AddOfflineAsync(string username, CancellationToken cancellationToken = default);

    Task<MinecraftAccount> SignInWithMicrosoftAsync(
        Func<DeviceCodeInfo, Task> showCode,
        CancellationToken cancellationToken = default);

    Task SetDefaultAsync(Guid id, CancellationToken cancellationToken = default);

    Task RemoveAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>
    /// The given account, or the default one when <paramref name="accountId" /> is null, with a
    /// Minecraft access token that is not expired (Microsoft tokens are refreshed when needed).
    /// </summary>
    Task<MinecraftAccount> GetLaunchAccountAsync(Guid? accountId, CancellationToken cancellationToken = default);
}
