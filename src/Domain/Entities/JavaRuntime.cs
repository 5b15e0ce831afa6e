/*
 * Mutable Java runtime entry with a new random id, name, version string, major version number,
 * Java path, and default and managed flags.
 */
namespace NovaLauncher.Domain.Entities;

public sealed class JavaRuntime
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public string Name { get; set; } = string.Empty;

    public string Version { get; set; } = string.Empty;

    public int MajorVersion { get; set; }

    public string JavaPath { get; set; } = string.Empty;

    public bool IsDefault { get; set; }

    public bool IsManaged { get; set; }
}
