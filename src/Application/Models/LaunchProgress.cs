/*
 * Immutable launch progress report made of a stage string and a message.
 */
namespace NovaLauncher.Application.Models;

public sealed record LaunchProgress(string Stage, string Message);
