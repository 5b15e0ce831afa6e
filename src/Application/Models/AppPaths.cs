/*
 * Holds the launcher's folder layout; App creates LogsDirectory at start-up and logs
 * RootDirectory.
 */
namespace NovaLauncher.Application.Models;

public sealed record AppPaths(
    string RootDirectory,
    string ConfigDirectory,
    string LogsDirectory,
    string SharedDirectory,
    string InstancesDirectory,
    string LoggingFile);
