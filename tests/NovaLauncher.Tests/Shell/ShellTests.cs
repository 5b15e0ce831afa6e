/*
 * Drives MainWindowViewModel and SettingsViewModel through TestServices with RecordingThemeService
 * registered, so theme calls can be asserted as strings. The tests cover startup applying the
 * saved language, theme and color scheme before showing Home, back navigation through
 * GoBackCommand, opening every sidebar entry, and a settings save that merges into the stored
 * settings and applies at once. Tests that switch to Vietnamese reset the language to English in
 * finally, so later tests, which run one at a time, start from English.
 */
using System.Globalization;
using Microsoft.Extensions.DependencyInjection;
using NovaLauncher.App.ViewModels;
using NovaLauncher.Application.Interfaces;
using NovaLauncher.Application.Models;

namespace NovaLauncher.Tests.Shell;

public sealed class ShellTests
{
    [Fact]
    public void InitializeAsync_AppliesSavedSettings_OpensHome_AndBackReturns() => AsyncContext.Run(async () =>
    {
        var theme = new RecordingThemeService();
        // configure runs after the default registrations, so this IThemeService registration is
        // the one the container resolves.
        using var services = new TestServices(configure: s => s.AddSingleton<IThemeService>(theme));
        var settings = services.Get<ISettingsService>();
        await settings.SaveAsync(new LauncherSettings { Language = "vi", ThemeMode = LauncherThemeMode.Light, ColorScheme = "ocean" });
        var shell = services.Get<MainWindowViewModel>();
        try
        {
            await shell.InitializeAsync();

            Assert.Equal("vi", services.Get<NovaLauncher.App.Localization.ILocalizationService>().CurrentLanguage);
            Assert.Equal("vi-VN", CultureInfo.CurrentUICulture.Name);
            Assert.Equal(["theme:Light", "scheme:ocean"], theme.Applied);
            var home = Assert.IsType<HomeViewModel>(shell.CurrentViewModel);
            // The header is hidden on Home and shown on Settings, and the back command stays
            // disabled while there is no earlier page.
            Assert.False(shell.IsHeaderVisible);
            Assert.Same(shell.NavigationItems[0], shell.SelectedNavigationItem);
            Assert.False(shell.GoBackCommand.CanExecute(null));

            shell.NavigateCommand.Execute(shell.NavigationItems.Single(item => item.ViewModelType == typeof(SettingsViewModel)));
            Assert.IsType<SettingsViewModel>(shell.CurrentViewModel);
            Assert.True(shell.IsHeaderVisible);
            Assert.True(shell.GoBackCommand.CanExecute(null));

            shell.GoBackCommand.Execute(null);
            // Assert.Same shows that going back restores the very Home instance, which is
            // registered as a singleton, rather than a new one.
            Assert.Same(home, shell.CurrentViewModel);
            Assert.False(shell.GoBackCommand.CanExecute(null));
        }
        finally
        {
            services.Get<NovaLauncher.App.Localization.ILocalizationService>().ApplyLanguage("en");
        }
    });

    [Fact]
    public void EverySidebarPage_AndTheModLibrariesPage_Open() => AsyncContext.Run(async () =>
    {
        using var services = new TestServices(configure: s => s.AddSingleton<IThemeService>(new RecordingThemeService()));
        var shell = services.Get<MainWindowViewModel>();
        await shell.InitializeAsync();

        foreach (var item in shell.NavigationItems)
        {
            shell.NavigateCommand.Execute(item);
            // Each entry is opened in turn from the previous page, and the resolved view model is
            // checked against the type that entry declares.
            Assert.IsType(item.ViewModelType, shell.CurrentViewModel);
        }

        shell.HomeCommand.Execute(null);
        // HomeViewModel is registered as a singleton, so this resolves the same instance the shell
        // holds, and its command navigates the shell.
        services.Get<HomeViewModel>().OpenModLibrariesCommand.Execute(null);
        Assert.IsType<ModLibrariesViewModel>(shell.CurrentViewModel);
    });

    [Fact]
    public void Settings_SaveKeepsOtherFields_ClampsScrollLines_AndAppliesAtOnce() => AsyncContext.Run(async () =>
    {
        var theme = new RecordingThemeService();
        using var services = new TestServices(configure: s => s.AddSingleton<IThemeService>(theme));
        var store = services.Get<ISettingsService>();
        await store.SaveAsync(new LauncherSettings { HasCompletedFirstRun = true, ColorScheme = "sakura" });
        var localization = services.Get<NovaLauncher.App.Localization.ILocalizationService>();
        var settings = services.Get<SettingsViewModel>();
        try
        {
            // The page loads the stored settings by itself; Save waits for that.
            await TestServices.WaitUntilAsync(() => settings.SaveCommand.CanExecute(null));
            // The theme service applies "rose" for the older "sakura".
            Assert.Equal("rose", settings.SelectedColorScheme);
            settings.SelectedLanguage = settings.Languages.Single(language => language.Code == "vi");
            settings.SelectedThemeMode = LauncherThemeMode.Light;
            settings.SelectedColorScheme = "graphite";
            // 50 lies beyond the allowed range, and the saved value of 20 shows that the save
            // clamps it to that upper bound.
            settings.ModLibraryScrollLines = 50;
            await settings.SaveCommand.ExecuteAsync(null);

            var saved = await store.GetAsync();
            // HasCompletedFirstRun was set only in the seeded settings, so its true value shows
            // that the save merges into the stored settings rather than replacing them.
            Assert.Equal(("vi", LauncherThemeMode.Light, "graphite", 20, true), (saved.Language, saved.ThemeMode, saved.ColorScheme, saved.ModLibraryScrollLines, saved.HasCompletedFirstRun));
            Assert.Equal("vi", localization.CurrentLanguage);
            Assert.Equal(["theme:Light", "scheme:graphite"], theme.Applied);
        }
        finally
        {
            localization.ApplyLanguage("en");
        }
    });
}
