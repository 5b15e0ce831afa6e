using NovaLauncher.Domain.Enums;

namespace NovaLauncher.Domain.Entities;

public sealed class MinecraftAccount
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public AccountType AccountType { get; set; }

    public string Username { get; set; } = string.Empty;

    public string? MinecraftUuid { get; set; }

    public string? SkinUrl { get; set; }

    public string? SkinVariant { get; set; }

    public bool IsDefault { get; set; }

    public bool IsValid { get; set; } = true;

    public DateTimeOffset? TokenExpiresAt { get; set; }

    /// <summary>
    /// The Minecraft access token given to the game (Microsoft accounts only).
    /// </summary>
    public string? AccessToken { get; set; }

    /// <summary>
    /// The Microsoft refresh token that renews <see cref="AccessToken" />.
    /// </summary>
    public string? RefreshToken { get; set; }
}
