/*
 * Holds one saved server's fixed identity and instance link for display, plus ping results that
 * start as placeholders. From builds it from a stored summary, and ApplyStatus later fills status,
 * latency, players, version and description from a ping result and records the check time.
 * Endpoint, Detail, FavoriteStatus and LastChecked are computed on each read.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using NovaLauncher.Application.Models;

namespace NovaLauncher.App.ViewModels;

/// <summary>
/// Represents a Minecraft server in the control UI.
/// </summary>
public sealed partial class ServerProfileViewModel : ViewModelBase
{
    [ObservableProperty]
    private string status = Localize("Not checked", "Chưa kiểm tra");

    [ObservableProperty]
    private string latency = "-";

    [ObservableProperty]
    private string players = "-";

    [ObservableProperty]
    private string version = "-";

    [ObservableProperty]
    private string description = string.Empty;

    public ServerProfileViewModel(
        Guid id,
        string name,
        string address,
        int port,
        Guid? instanceId,
        string instanceDisplay,
        DateTimeOffset? lastPingAt,
        bool isFavorite)
    {
        Id = id;
        Name = name;
        Address = address;
        Port = port;
        InstanceId = instanceId;
        InstanceDisplay = instanceDisplay;
        LastPingAt = lastPingAt;
        IsFavorite = isFavorite;
    }

    public Guid Id { get; }

    public string Name { get; }

    public string Address { get; }

    public int Port { get; }

    public Guid? InstanceId { get; }

    public string InstanceDisplay { get; }

    public DateTimeOffset? LastPingAt { get; private set; }

    public bool IsFavorite { get; }

    /// <summary>
    /// The default port 25565 is left out, so a server on it shows only its address. Otherwise a
    /// bare IPv6 literal is bracketed to keep the port separate: "::1" with port 25570 gives
    /// "[::1]:25570", while "mc.local" gives "mc.local:25570".
    /// </summary>
    public string Endpoint
        => Port == 25565
            ? Address
            : Address.Contains(':', StringComparison.Ordinal) && !Address.StartsWith('[')
                ? $"[{Address}]:{Port}"
                : $"{Address}:{Port}";

    public string Detail => $"{Endpoint} - {InstanceDisplay}";

    public string FavoriteStatus => IsFavorite
        ? Localize("Favorite", "Yêu thích")
        : Localize("Standard", "Tiêu chuẩn");

    public string LastChecked => LastPingAt is { } value
        ? Localize($"Last checked: {value.LocalDateTime:g}", $"Lần kiểm tra cuối: {value.LocalDateTime:g}")
        : Localize("Last checked: never", "Lần kiểm tra cuối: chưa có");

    public void ApplyStatus(MinecraftServerStatus status)
    {
        Status = status.IsOnline ? Localize("Online", "Online") : Localize("Offline", "Offline");
        // N0 rounds to whole milliseconds, so 12.6 ms shows as "13 ms"; a missing latency, or
        // either player count missing, shows "-".
        Latency = status.Latency is { } latency
            ? $"{latency.TotalMilliseconds:N0} ms"
            : "-";
        Players = status.OnlinePlayers is not null && status.MaxPlayers is not null
            ? $"{status.OnlinePlayers}/{status.MaxPlayers}"
            : "-";
        Version = string.IsNullOrWhiteSpace(status.VersionName) ? "-" : status.VersionName!;
        // The error message fills the description only when the status has no description.
        Description = status.Description ?? status.ErrorMessage ?? string.Empty;
        LastPingAt = status.CheckedAt;
        // LastPingAt is a plain property, so bound views learn of the new LastChecked text only
        // through this explicit notification.
        OnPropertyChanged(nameof(LastChecked));
    }

    public static ServerProfileViewModel From(ServerProfileSummary server)
        => new(
            server.Id,
            server.Name,
            server.Address,
            server.Port,
            server.InstanceId,
            server.InstanceDisplay,
            server.LastPingAt,
            server.IsFavorite);
}
