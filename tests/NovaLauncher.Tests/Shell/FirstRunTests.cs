/*
 * Checks the first-run view model against a fresh data root seeded with one offline account and
 * saved settings. InitializeAsync must fill the storage, account, Java, GPU and status summaries.
 * CompleteCommand must then raise RequestClose and save the first-run flag and timestamp, while
 * the earlier color scheme and scroll lines stay as they were.
 */
using NovaLauncher.App.Localization;
using NovaLauncher.App.ViewModels;
using NovaLauncher.Application.Interfaces;
using NovaLauncher.Application.Models;
using NovaLauncher.Domain.Entities;
using NovaLauncher.Domain.Enums;
using NovaLauncher.Infrastructure.Files;

namespace NovaLauncher.Tests.Shell;

public sealed class FirstRunTests
{
    [Fact]
    public void Analysis_FillsSummaries_AndCompleteSavesFirstRunFieldsOnly() => AsyncContext.Run(async () =>
    {
        using var services = new TestServices();
        var paths = services.Get<IAppDataService>().Paths;
        // Writes the accounts file straight into the config directory, so the summary has exactly
        // one account to count.
        await new JsonFileStore<List<MinecraftAccount>>(Path.Combine(paths.ConfigDirectory, "accounts.json"))
            .WriteAsync([new MinecraftAccount { Username = "Steve", AccountType = AccountType.Offline, IsDefault = true }]);
        var settings = services.Get<ISettingsService>();
        await settings.SaveAsync(new LauncherSettings { ColorScheme = "emerald", ModLibraryScrollLines = 7 });
        var text = services.Get<ILocalizationService>();
        var firstRun = services.Get<FirstRunViewModel>();
        var closed = false;
        firstRun.RequestClose += (_, _) => closed = true;

        await firstRun.InitializeAsync();

        Assert.Equal(paths.SharedDirectory, firstRun.StorageSummary);
        Assert.Equal(string.Format(text.GetString("FirstRunAccountCountFormat"), 1), firstRun.AccountSummary);
        var runtimes = await services.Get<IJavaRuntimeRepository>().GetAllAsync();
        // The expected Java summary is built from the runtimes the repository finds on this
        // machine, so the test holds whether or not Java is installed. For example, two runtimes
        // of version 21 give a count of 2 and the single label Java 21 after Distinct.
        Assert.Equal(
            runtimes.Count == 0
                ? text.GetString("FirstRunJavaMissing")
                : string.Format(text.GetString("FirstRunJavaCountFormat"), runtimes.Count, string.Join(", ", runtimes.Select(r => $"Java {r.MajorVersion}").Distinct())),
            firstRun.JavaSummary);
        Assert.Equal(runtimes.Count > 0, firstRun.HasRecommendedJavawPath);
        Assert.False(string.IsNullOrEmpty(firstRun.GpuSummary));
        Assert.Equal(text.GetString("FirstRunReady"), firstRun.StatusMessage);

        await firstRun.CompleteCommand.ExecuteAsync(null);

        var saved = await settings.GetAsync();
        Assert.True(closed);
        Assert.True(saved.HasCompletedFirstRun);
        Assert.NotNull(saved.FirstRunCompletedAt);
        Assert.Equal("emerald", saved.ColorScheme);
        Assert.Equal(7, saved.ModLibraryScrollLines);
    });
}
