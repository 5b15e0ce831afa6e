/*
 * Holds a filter option: a fixed English name and an optional query value. The label it shows is
 * translated to Vietnamese when the current UI culture is Vietnamese.
 */
using System.Globalization;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NovaLauncher.Application.Models;
using NovaLauncher.Domain.Enums;

namespace NovaLauncher.App.ViewModels;

public sealed record ModFilterOption(string Name, string? Value)
{
    /// <summary>
    /// The culture is read on every access, so a culture change shows up on the next read. Any
    /// culture name starting with "vi" in any case, such as "vi-VN", gets the translated label.
    /// Names without an entry, and every name under other cultures, fall back to Name unchanged.
    /// </summary>
    public string DisplayName =>
        CultureInfo.CurrentUICulture.Name.StartsWith("vi", StringComparison.OrdinalIgnoreCase)
            ? Name switch
            {
                "Top" => "Phổ biến",
                "Updated" => "Mới cập nhật",
                "Newest" => "Mới nhất",
                "Relevance" => "Liên quan",
                "All" => "Tất cả",
                "Adventure" => "Phiêu lưu",
                "Kitchen Sink" => "Tổng hợp",
                "Magic" => "Phép thuật",
                "Quests" => "Nhiệm vụ",
                "Technology" => "Công nghệ",
                "Optimization" => "Tối ưu hóa",
                "Multiplayer" => "Nhiều người chơi",
                "Utility" => "Tiện ích",
                "Worldgen" => "Sinh thế giới",
                "Storage" => "Lưu trữ",
                "Library" => "Thư viện",
                _ => Name
            }
            : Name;

    /// <summary>
    /// Returning DisplayName means anything that renders the record through ToString shows the
    /// localized label.
    /// </summary>
    public override string ToString() => DisplayName;
}
