/*
 * Server profile listing row whose Endpoint leaves out the port when it is 25565.
 */
namespace NovaLauncher.Application.Models;

public sealed record ServerProfileSummary(
    Guid Id,
    string Name,
    string Address,
    int Port,
    Guid? InstanceId,
    string InstanceDisplay,
    DateTimeOffset? LastPingAt,
    bool IsFavorite)
{
    /// <summary>
    /// Address "mc" with port 25566 yields "mc:25566"; with port 25565 it yields just "mc".
    /// </summary>
    public string Endpoint => Port == 25565 ? Address : Address + ":" + Port;
}
