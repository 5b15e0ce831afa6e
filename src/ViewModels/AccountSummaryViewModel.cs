/*
 * Immutable display data for one account that builds a labelled name, a type tag and a status
 * line. Each text picks Vietnamese or English from the current UI culture at the moment it is
 * read, and nothing is cached.
 */
using NovaLauncher.Domain.Entities;
using NovaLauncher.Domain.Enums;
using System.Globalization;

namespace NovaLauncher.App.ViewModels;

public sealed record AccountSummaryViewModel(
    Guid Id,
    AccountType AccountType,
    string Username,
    string? MinecraftUuid,
    string? SkinUrl,
    string? SkinVariant,
    bool IsDefault,
    bool IsValid,
    DateTimeOffset? TokenExpiresAt)
{
    public string DisplayName => IsDefault
        ? Username + (IsVietnamese ? " (mặc định)" : " (default)")
        : Username;

    public string TypeLabel => AccountType != AccountType.Offline
        ? "Microsoft"
        : IsVietnamese ? "Offline" : "Offline";

    public string Status
    {
        get
        {
            // Any type other than Offline is shown as a Microsoft session. A signed-out state
            // takes priority over the expiry time, and the expiry is shown in local time with the
            // short "g" pattern.
            if (AccountType != AccountType.Offline)
            {
                if (!IsValid)
                {
                    return IsVietnamese ? "Đã đăng xuất" : "Signed out";
                }

                return TokenExpiresAt.HasValue
                    ? IsVietnamese
                        ? $"Phiên hết hạn {TokenExpiresAt.Value.LocalDateTime:g}"
                        : $"Session expires {TokenExpiresAt.Value.LocalDateTime:g}"
                    : IsVietnamese ? "Phiên hợp lệ" : "Valid session";
            }

            return IsValid ? (IsVietnamese ? "Hồ sơ offline cục bộ" : "Offline local profile") : (IsVietnamese ? "Hồ sơ offline đã tắt" : "Offline profile disabled");
        }
    }

    /// <summary>
    /// Matches by prefix, so both "vi" and "vi-VN" select Vietnamese.
    /// </summary>
    private static bool IsVietnamese => CultureInfo.CurrentUICulture.Name.StartsWith("vi", StringComparison.OrdinalIgnoreCase);
}
