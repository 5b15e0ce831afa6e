using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NovaLauncher.App.Localization;
using NovaLauncher.Application.Interfaces;
using NovaLauncher.Application.Models;

namespace NovaLauncher.App.ViewModels;

/// <summary>
/// Settings page: language, theme, colour scheme and mod-library scroll lines. Save stores the
/// values and applies them at once.
/// </summary>
public sealed partial class SettingsViewModel : PageViewModelBase
{
    private const int MinScrollLines = 1;
    private const int MaxScrollLines = 20;

    private readonly ISettingsService _settingsService;
    private readonly ILocalizationService _localizationService;
    private readonly IThemeService _themeService;

    /// <summary>
    /// False until LoadAsync has read the stored settings; Save stays disabled until then so the
    /// defaults shown before loading never overwrite the user's settings.
    /// </summary>
    private bool _isLoaded;

    public SettingsViewModel(
        ISettingsService settingsService,
        ILocalizationService localizationService,
        IThemeService themeService)
        : base("Settings", "Language, theme, colours and scrolling.")
    {
        _settingsService = settingsService;
        _localizationService = localizationService;
        _themeService = themeService;
        Languages = _localizationService.SupportedLanguages;

        // Loading starts without being awaited; LoadAsync catches its own errors and reports them
        // in StatusMessage, so none escape here.
        _ = LoadAsync();
    }

    public IReadOnlyList<LanguageOption> Languages { get; }

    public IReadOnlyList<LauncherThemeMode> ThemeModes { get; } = Enum.GetValues<LauncherThemeMode>();

    /// <summary>
    /// The palette names known to the theme service.
    /// </summary>
    public IReadOnlyList<string> ColorSchemes { get; } = [.. Themes.WpfThemeService.ColorSchemes];

    [ObservableProperty]
    private LanguageOption? selectedLanguage;

    [ObservableProperty]
    private LauncherThemeMode selectedThemeMode;

    [ObservableProperty]
    private string selectedColorScheme = "hutao";

    [ObservableProperty]
    private int modLibraryScrollLines = 3;

    [ObservableProperty]
    private string statusMessage = string.Empty;

    private async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var settings = await _settingsService.GetAsync(cancellationToken).ConfigureAwait(true);

            SelectedLanguage =
                Languages.FirstOrDefault(language => string.Equals(language.Code, settings.Language, StringComparison.OrdinalIgnoreCase)) ??
                Languages.FirstOrDefault();
            SelectedThemeMode = settings.ThemeMode;
            // An old stored name shows its current palette and an unknown one the default, as the
            // theme service applies them.
            var colorScheme = Themes.WpfThemeService.NormalizeColorScheme(settings.ColorScheme);
            SelectedColorScheme =
                ColorSchemes.FirstOrDefault(scheme => string.Equals(scheme, colorScheme, StringComparison.OrdinalIgnoreCase)) ??
                ColorSchemes[0];
            ModLibraryScrollLines = settings.ModLibraryScrollLines;

            _isLoaded = true;
            SaveCommand.NotifyCanExecuteChanged();
            StatusMessage = string.Empty;
        }
        catch (OperationCanceledException)
        {
            StatusMessage = Localize("Loading settings was canceled.", "Đã hủy tải cài đặt.");
        }
        catch (Exception ex)
        {
            StatusMessage = Localize("Settings could not be loaded: ", "Không thể tải cài đặt: ") + ex.Message;
        }
    }

    private bool CanSave() => _isLoaded;

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Read again so fields this page does not edit keep their latest stored values.
            var current = await _settingsService.GetAsync(cancellationToken).ConfigureAwait(true);
            var settings = current with
            {
                Language = SelectedLanguage?.Code ?? current.Language,
                ThemeMode = SelectedThemeMode,
                ColorScheme = string.IsNullOrWhiteSpace(SelectedColorScheme) ? current.ColorScheme : SelectedColorScheme,
                ModLibraryScrollLines = Math.Clamp(ModLibraryScrollLines, MinScrollLines, MaxScrollLines)
            };

            await _settingsService.SaveAsync(settings, cancellationToken).ConfigureAwait(true);

            _localizationService.ApplyLanguage(settings.Language);
            await _themeService.ApplyThemeAsync(settings.ThemeMode, cancellationToken).ConfigureAwait(true);
            await _themeService.ApplyColorSchemeAsync(settings.ColorScheme, cancellationToken).ConfigureAwait(true);
            StatusMessage = Localize("Settings saved.", "Đã lưu cài đặt.");
        }
        catch (OperationCanceledException)
        {
            StatusMessage = Localize("Saving settings was canceled.", "Đã hủy lưu cài đặt.");
        }
        catch (Exception ex)
        {
            StatusMessage = Localize("Settings could not be saved: ", "Không thể lưu cài đặt: ") + ex.Message;
        }
    }

    partial void OnModLibraryScrollLinesChanged(int value)
    {
        var clamped = Math.Clamp(value, MinScrollLines, MaxScrollLines);
        if (clamped != value)
        {
            ModLibraryScrollLines = clamped;
        }
    }
}
