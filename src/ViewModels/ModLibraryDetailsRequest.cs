/*
 * Gathers what a mod library details view needs: a summary, the community project identity,
 * install state, file path, an optional install callback and hints for looking the project up by
 * name. Factory methods build it from search results, installed mods, resource packs, shader packs
 * and imported modpacks. Search results carry the install callback and an empty file path.
 * Installed items and modpacks carry the file path, a lookup project type and lookup terms.
 */
using System.Net.Http;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using NovaLauncher.Application.Models;
using NovaLauncher.Domain.Entities;
using NovaLauncher.Domain.Enums;

namespace NovaLauncher.App.ViewModels;

public sealed record ModLibraryDetailsRequest(
    ModLibraryDetailsViewModel Summary,
    string? ProjectId,
    CommunityProjectSource? ProjectSource,
    string TypeLabel,
    bool IsInstalled,
    string FilePath,
    Func<CancellationToken, Task>? InstallAsync = null,
    bool AllowReinstall = false,
    ModProjectType? LookupProjectType = null,
    string? LookupMinecraftVersion = null,
    LoaderType? LookupLoaderType = null,
    IReadOnlyList<string>? LookupTerms = null)
{
    /// <summary>
    /// Installing needs a callback, and an already installed item is offered again only when
    /// AllowReinstall is set. The installed-item and modpack factories pass no callback, so
    /// CanInstall is false for them.
    /// </summary>
    public bool CanInstall => InstallAsync is not null && (!IsInstalled || AllowReinstall);
    /// <summary>
    /// A name lookup needs a project type plus at least one non-blank term or a non-blank file
    /// path. FromSearch sets no project type, so this is false for search results. A modpack with
    /// blank names and no SourceFilePath also gets false.
    /// </summary>
    public bool CanResolveCommunityDetails =>
        LookupProjectType is not null &&
        (LookupTerms?.Any(term => !string.IsNullOrWhiteSpace(term)) == true ||
         !string.IsNullOrWhiteSpace(FilePath));

    /// <summary>
    /// Details for a search result can only come from ProjectId and Source, because the file path
    /// is empty and no lookup hints are set.
    /// </summary>
    public static ModLibraryDetailsRequest FromSearch(
        ModSearchResultViewModel result,
        string typeLabel,
        Func<CancellationToken, Task>? installAsync = null,
        bool allowReinstall = false) =>
        new(
            ModLibraryDetailsViewModel.FromSummary(result, typeLabel),
            result.ProjectId,
            result.Source,
            typeLabel,
            result.IsInstalled,
            string.Empty,
            installAsync is null ? null : async ct =>
            {
                // After the wrapped install returns, the result view model is checked again. A
                // failure recorded there without an exception is turned into
                // InvalidOperationException, so the caller never treats an incomplete install as
                // success.
                await installAsync(ct);
                // A cancelled token stops here before the install state is checked, so
                // cancellation surfaces as cancellation rather than as an install failure.
                ct.ThrowIfCancellationRequested();
                if (!result.IsInstalled || result.HasInstallError)
                {
                    throw new InvalidOperationException("The install did not complete; the list page shows why.");
                }
            },
            allowReinstall);

    /// <summary>
    /// The Modrinth id wins when non-blank. Otherwise the CurseForge id is used, and Source is
    /// CurseForge only if that id is non-blank, else null. For example, a blank Modrinth id with
    /// CurseForge "123" gives ("123", CurseForge). The instance supplies optional version and
    /// loader hints.
    /// </summary>
    public static ModLibraryDetailsRequest FromInstalledMod(
        InstalledModViewModel mod,
        MinecraftInstance? instance = null) =>
        new(
            ModLibraryDetailsViewModel.FromInstalledMod(mod),
            string.IsNullOrWhiteSpace(mod.ModrinthProjectId) ? mod.CurseForgeProjectId : mod.ModrinthProjectId,
            string.IsNullOrWhiteSpace(mod.ModrinthProjectId)
                ? string.IsNullOrWhiteSpace(mod.CurseForgeProjectId) ? null : CommunityProjectSource.CurseForge
                : CommunityProjectSource.Modrinth,
            "Installed mod",
            true,
            mod.FilePath,
            LookupProjectType: ModProjectType.Mod,
            LookupMinecraftVersion: instance?.MinecraftVersion,
            LookupLoaderType: instance?.LoaderType,
            LookupTerms: [mod.DisplayName, mod.Name, mod.FileName]);

    /// <summary>
    /// Follows the same id rule as mods, but passes no loader type to the lookup.
    /// </summary>
    public static ModLibraryDetailsRequest FromInstalledResourcePack(
        InstalledResourcePackViewModel pack,
        MinecraftInstance? instance = null) =>
        new(
            ModLibraryDetailsViewModel.FromInstalledResourcePack(pack),
            string.IsNullOrWhiteSpace(pack.ModrinthProjectId) ? pack.CurseForgeProjectId : pack.ModrinthProjectId,
            string.IsNullOrWhiteSpace(pack.ModrinthProjectId)
                ? string.IsNullOrWhiteSpace(pack.CurseForgeProjectId) ? null : CommunityProjectSource.CurseForge
                : CommunityProjectSource.Modrinth,
            "Installed resource pack",
            true,
            pack.FilePath,
            LookupProjectType: ModProjectType.ResourcePack,
            LookupMinecraftVersion: instance?.MinecraftVersion,
            LookupTerms: [pack.DisplayName, pack.Name, pack.FileName]);

    /// <summary>
    /// Only the Modrinth id is consulted; when it is blank, Source is null while ProjectId keeps
    /// the blank value.
    /// </summary>
    public static ModLibraryDetailsRequest FromInstalledShaderPack(
        InstalledShaderPackViewModel pack,
        MinecraftInstance? instance = null) =>
        new(
            ModLibraryDetailsViewModel.FromInstalledShaderPack(pack),
            pack.ModrinthProjectId,
            string.IsNullOrWhiteSpace(pack.ModrinthProjectId) ? null : CommunityProjectSource.Modrinth,
            "Installed shader pack",
            true,
            pack.FilePath,
            LookupProjectType: ModProjectType.ShaderPack,
            LookupMinecraftVersion: instance?.MinecraftVersion,
            LookupTerms: [pack.DisplayName, pack.Name, pack.FileName]);

    /// <summary>
    /// No instance is taken, so no version or loader hints are set, and a missing SourceFilePath
    /// becomes an empty FilePath.
    /// </summary>
    public static ModLibraryDetailsRequest FromModpack(ModpackSummaryViewModel modpack) =>
        new(
            ModLibraryDetailsViewModel.FromModpack(modpack),
            string.IsNullOrWhiteSpace(modpack.ModrinthProjectId) ? modpack.CurseForgeProjectId : modpack.ModrinthProjectId,
            string.IsNullOrWhiteSpace(modpack.ModrinthProjectId)
                ? string.IsNullOrWhiteSpace(modpack.CurseForgeProjectId) ? null : CommunityProjectSource.CurseForge
                : CommunityProjectSource.Modrinth,
            "Imported modpack",
            true,
            modpack.SourceFilePath ?? string.Empty,
            LookupProjectType: ModProjectType.Modpack,
            LookupTerms: [modpack.DisplayName, modpack.Name]);
}
