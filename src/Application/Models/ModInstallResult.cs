/*
 * Immutable wrapper around a read-only list of installed mod entities.
 */
using NovaLauncher.Domain.Entities;

namespace NovaLauncher.Application.Models;

public sealed record ModInstallResult(IReadOnlyList<InstalledMod> InstalledMods);
