using NovaLauncher.Domain.Entities;

namespace NovaLauncher.Application.Interfaces;

public interface IAuthenticationService
{
    Task<IReadOnlyList<MinecraftAccount>> GetAccountsAsync(CancellationToken cancellationToken = default);
}
