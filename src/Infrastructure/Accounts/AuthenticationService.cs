using NovaLauncher.Application.Interfaces;
using NovaLauncher.Domain.Entities;
using NovaLauncher.Infrastructure.Files;

namespace NovaLauncher.Infrastructure.Accounts;

/// <summary>
/// The stored accounts, kept in accounts.json in the config directory.
/// </summary>
public sealed class AuthenticationService(IAppDataService appDataService) : IAuthenticationService
{
    private readonly JsonFileStore<List<MinecraftAccount>> _store = new(Path.Combine(appDataService.Paths.ConfigDirectory, "accounts.json"));

    public async Task<IReadOnlyList<MinecraftAccount>> GetAccountsAsync(CancellationToken cancellationToken = default) =>
        await _store.ReadAsync(cancellationToken).ConfigureAwait(false) ?? [];
}
