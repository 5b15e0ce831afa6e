using Microsoft.Extensions.DependencyInjection;
using NovaLauncher.App.Localization;
using NovaLauncher.App.ViewModels;
using NovaLauncher.Application.Interfaces;
using NovaLauncher.Application.Models;
using NovaLauncher.Domain.Enums;
using NovaLauncher.Infrastructure.Configuration;
using NovaLauncher.Stubs;

namespace NovaLauncher.Tests.Community;

/// <summary>
/// Search and details tests across Modrinth and CurseForge, with both hosts answered by a
/// StubServer.
/// </summary>
public sealed class CommunityTests
{
    /// <summary>
    /// The selected instance is Fabric 1.20.1, so the search covers only projects for that version
    /// and loader.
    /// </summary>
    [Fact]
    public async Task Mods_SearchMergesBothHostsForTheInstance_AndFiltersByCategory()
    {
        using var stub = StubServer.Start();
        using var services = new TestServices(stub);
        var page = await ModsPageAsync(services);

        await page.SearchCommand.ExecuteAsync(null);
        // Fabric 1.20.1 mods by downloads, Modrinth and CurseForge taking turns; Ore Plus is Forge only.
        Assert.Equal(["corelib", "better-caves", "fastrender"], page.Results.Select(result => result.Slug));
        Assert.Equal([CommunityProjectSource.Modrinth, CommunityProjectSource.CurseForge, CommunityProjectSource.Modrinth],
            page.Results.Select(result => result.Source));
        // The message starts with the number of hits shown and the total left after filtering.
        Assert.StartsWith("Showing 3 of 3", page.StatusMessage);

        // Changing the category starts a new search without a command, so the test waits for the
        // results to settle.
        page.SelectedCategoryOption = page.CategoryOptions.Single(option => option.Value == "library");
        await TestServices.WaitUntilAsync(() => !page.IsBusy && page.Results.Select(result => result.Slug).SequenceEqual(["corelib"]));
        // CurseForge names the category "Adventure and RPG"; the Modrinth adventure mod is Forge only.
        page.SelectedCategoryOption = page.CategoryOptions.Single(option => option.Value == "adventure");
        await TestServices.WaitUntilAsync(() => !page.IsBusy && page.Results.Select(result => result.Slug).SequenceEqual(["better-caves"]));

        // Option 0 applies no category filter, so all three results come back.
        page.SelectedCategoryOption = page.CategoryOptions[0];
        await TestServices.WaitUntilAsync(() => !page.IsBusy && page.Results.Count == 3);
        page.SearchQuery = "frames";
        await page.SearchCommand.ExecuteAsync(null);
        Assert.Equal("fastrender", Assert.Single(page.Results).Slug);
    }

    /// <summary>
    /// The finally block resets the language to English even if an assertion fails.
    /// </summary>
    [Fact]
    public void Details_ShowModrinthProjectTranslatedToVietnamese_AndCurseForgeProject() => AsyncContext.Run(async () =>
    {
        using var stub = StubServer.Start();
        using var services = new TestServices(stub);
        var page = await ModsPageAsync(services);
        await page.SearchCommand.ExecuteAsync(null);
        var localization = services.Get<ILocalizationService>();
        localization.ApplyLanguage("vi");
        try
        {
            page.OpenResultDetailsCommand.Execute(page.Results.Single(result => result.Slug == "fastrender"));
            var details = Assert.IsType<ModLibraryItemDetailsViewModel>(services.Get<INavigationService>().CurrentViewModel);
            // Details load in the background after navigation. This status text appears only once
            // loading and translation have both finished.
            await TestServices.WaitUntilAsync(() => details.StatusMessage == "Modrinth details loaded. Translated.");
            Assert.Equal("Fast Render", details.Details.Title);
            Assert.Equal("Nhanh hơn kết xuất cho một mượt trò chơi với nhiều hơn khung hình.", details.Details.Description);
            Assert.Equal(["Nhanh hơn thế giới", "Ánh sáng và bóng đổ"], details.Details.GalleryImages.Select(image => image.Title));
            Assert.Contains("Latest: Fast Render 1.2.0 (1.2.0) - Minecraft: 1.21.1, 1.20.1 - Loaders: fabric, quilt", details.Details.VersionSummary);
            // The toggle switches back to the untranslated text already loaded.
            details.ToggleOriginalContentCommand.Execute(null);
            Assert.Equal("Faster rendering for a smooth game with more frames.", details.Details.Description);

            localization.ApplyLanguage("en");
            page.OpenResultDetailsCommand.Execute(page.Results.Single(result => result.Slug == "better-caves"));
            details = Assert.IsType<ModLibraryItemDetailsViewModel>(services.Get<INavigationService>().CurrentViewModel);
            await TestServices.WaitUntilAsync(() => details.StatusMessage == "CurseForge details loaded.");
            Assert.Equal(("Better Caves", "Minecraft: 1.20.1"), (details.Details.Title, details.Details.VersionSummary));
            Assert.Contains("Author: cavefolk", details.Details.Metadata);
            // CurseForge gallery entries include images taken from the description, titled
            // "Description image".
            Assert.Equal(["Deeper caves", "Description image"], details.Details.GalleryImages.Select(image => image.Title));
        }
        finally
        {
            localization.ApplyLanguage("en");
        }
    });

    /// <summary>
    /// A project found only through its description is not treated as a match for the local file,
    /// so the local details stay.
    /// </summary>
    [Fact]
    public void Details_LocalFileMatchingNoProject_KeepsTheLocalDetails() => AsyncContext.Run(async () =>
    {
        using var stub = StubServer.Start();
        using var services = new TestServices(stub);
        var details = services.Get<ModLibraryItemDetailsViewModel>();

        // "smooth" finds Fast Render by its description only; neither its title nor its slug matches.
        details.OnNavigatedTo(new ModLibraryDetailsRequest(
            ModLibraryDetailsViewModel.Empty("Smooth"), null, null, "Installed mod", true, Path.Combine(services.Root, "smooth-1.0.jar"),
            LookupProjectType: ModProjectType.Mod, LookupMinecraftVersion: "1.20.1", LookupLoaderType: LoaderType.Fabric, LookupTerms: ["Smooth"]));
        // The "loaded." suffix ends both the local and the remote outcome, and the exact message
        // then shows which one happened.
        await TestServices.WaitUntilAsync(() => details.StatusMessage.EndsWith("loaded."));
        Assert.Equal(("Local details loaded.", "Smooth"), (details.StatusMessage, details.Details.Title));
    });

    /// <summary>
    /// The first item's install is held open until the second item is shown. Its late completion
    /// must not change the second item's status or its install button.
    /// </summary>
    [Fact]
    public void Details_InstallEndingAfterAnotherItemOpened_LeavesThatItemAlone() => AsyncContext.Run(async () =>
    {
        using var services = new TestServices();
        var details = services.Get<ModLibraryItemDetailsViewModel>();
        var install = new TaskCompletionSource();
        ModLibraryDetailsRequest Item(string title, Func<CancellationToken, Task> installAsync) =>
            new(ModLibraryDetailsViewModel.Empty(title) with { StatusLabel = "Available" }, null, null, "Community mod", false, title + ".jar", installAsync);

        details.OnNavigatedTo(Item("First", _ => install.Task));
        var installing = details.InstallCommand.ExecuteAsync(null);
        details.OnNavigatedTo(Item("Second", _ => Task.CompletedTask));
        install.SetResult();
        await installing;
        Assert.Equal(("Second", "Available", true), (details.Details.Title, details.Details.StatusLabel, details.CanInstall));
    });

    /// <summary>
    /// Pages of size 1 taken at every offset must rebuild the full merged list in order. This
    /// checks that the merge order does not depend on offset or limit.
    /// </summary>
    [Fact]
    public async Task Search_PagesThroughTheMergedListWithoutGapsOrRepeats()
    {
        using var stub = StubServer.Start();
        using var services = new TestServices(stub);
        var search = services.Get<ICommunityProjectSearchService>();
        CommunityProjectSearchRequest Request(int offset, int limit) =>
            new(string.Empty, ModProjectType.Mod, null, null, "downloads", null, offset, limit);

        var all = await search.SearchAsync(Request(0, 20));
        Assert.Equal(["corelib", "better-caves", "fastrender", "oreplus"], all.Hits.Select(hit => hit.Slug));
        Assert.Equal(4, all.TotalHits);
        Assert.Null(all.WarningMessage);

        var paged = new List<string>();
        for (var offset = 0; offset < all.TotalHits; offset += 1)
        {
            var page = await search.SearchAsync(Request(offset, 1));
            Assert.Equal(4, page.TotalHits);
            paged.AddRange(page.Hits.Select(hit => hit.Slug));
        }

        Assert.Equal(all.Hits.Select(hit => hit.Slug), paged);
        // Offset 3 with limit 5 returns only the last of the 4 hits, and an offset equal to the
        // total returns an empty page.
        Assert.Equal(["oreplus"], (await search.SearchAsync(Request(3, 5))).Hits.Select(hit => hit.Slug));
        Assert.Empty((await search.SearchAsync(Request(4, 5))).Hits);

        // Shader packs are on Modrinth only.
        var shaders = await search.SearchAsync(new("soft", ModProjectType.ShaderPack, "1.21.1", null, "relevance", null, 0, 20));
        Assert.Equal(("soft-shadows", CommunityProjectSource.Modrinth, 1), (Assert.Single(shaders.Hits).Slug, shaders.Hits[0].Source, shaders.TotalHits));
    }

    [Fact]
    public async Task Search_WarnsWhenCurseForgeHasNoKeyOrFails_AndThrowsWhenBothHostsFail()
    {
        using var stub = StubServer.Start();
        var request = new CommunityProjectSearchRequest("caves", ModProjectType.Mod, "1.20.1", null, "relevance", null, 0, 20);

        // A key of only a space counts as no key. CurseForge is then skipped with a warning, and
        // the Modrinth hit still returns.
        using (var noKey = new TestServices(stub, services => services.Configure<LauncherOptions>(options => options.CurseForgeApiKey = " ")))
        {
            var result = await noKey.Get<ICommunityProjectSearchService>().SearchAsync(request);
            Assert.Equal("oreplus", Assert.Single(result.Hits).Slug);
            Assert.Contains("no CurseForge API key", result.WarningMessage);
        }

        // CurseForge refuses a wrong key with HTTP 403. The warning carries that status, and the
        // Modrinth hit still counts.
        using (var wrongKey = new TestServices(stub, services => services.Configure<LauncherOptions>(options => options.CurseForgeApiKey = "other")))
        {
            var result = await wrongKey.Get<ICommunityProjectSearchService>().SearchAsync(request);
            Assert.Equal(1, result.TotalHits);
            Assert.Contains("CurseForge search failed", result.WarningMessage);
            Assert.Contains("403", result.WarningMessage);
        }

        // Pointing Modrinth at an unknown path makes it fail while CurseForge still answers.
        using (var modrinthDown = new TestServices(stub, services => services.Configure<LauncherOptions>(options => options.ModrinthApiUrl = stub.BaseUrl + "/missing")))
        {
            var search = modrinthDown.Get<ICommunityProjectSearchService>();
            var result = await search.SearchAsync(request);
            Assert.Equal(("better-caves", CommunityProjectSource.CurseForge), (Assert.Single(result.Hits).Slug, result.Hits[0].Source));
            Assert.Contains("Modrinth search failed", result.WarningMessage);

            // The key is cleared on the shared options value and the next search sees it. With
            // neither host usable, the search throws instead of warning.
            modrinthDown.Get<Microsoft.Extensions.Options.IOptions<LauncherOptions>>().Value.CurseForgeApiKey = string.Empty;
            await Assert.ThrowsAsync<HttpRequestException>(() => search.SearchAsync(request));
        }
    }

    /// <summary>
    /// The instance is created and selected before the page initializes, which gives the page an
    /// instance to search for.
    /// </summary>
    private static async Task<ModsViewModel> ModsPageAsync(TestServices services)
    {
        await services.CreateSelectedInstanceAsync("Modded", "1.20.1", LoaderType.Fabric, "0.16.10");
        var page = services.Get<ModsViewModel>();
        await page.EnsureInitializedAsync();
        return page;
    }
}
