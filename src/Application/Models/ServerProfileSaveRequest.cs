/*
 * Server profile fields to save, with optional id and instance id and favorite flag.
 */
namespace NovaLauncher.Application.Models;

public sealed record ServerProfileSaveRequest(
    Guid? Id,
    string Name,
    string Address,
    int Port,
    Guid? InstanceId,
    bool IsFavorite);
