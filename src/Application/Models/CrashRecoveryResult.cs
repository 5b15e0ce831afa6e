/*
 * Gives the outcome of one recovery action: the action, how many mods it affected, an optional
 * output path and a message.
 */
namespace NovaLauncher.Application.Models;

public sealed record CrashRecoveryResult(string Action, int AffectedModCount, string? OutputPath, string Message);
