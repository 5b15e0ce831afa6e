/*
 * Switches the WPF application's look at runtime in two layers: a base light or dark resource
 * dictionary, then a named color palette, and optionally a custom accent, written as frozen
 * brushes into the application resources. All work runs synchronously on the UI dispatcher, so
 * each returned task is already complete. The three Current properties hold the shared state.
 * ApplyThemeAsync reapplies the stored scheme and accent over the new base dictionary, while
 * ApplyColorSchemeAsync resets the accent to the palette's own. A custom accent therefore survives
 * a theme switch but not a scheme change. After each brush change, every window's title bar is
 * refreshed.
 */
using NovaLauncher.Application.Interfaces;
using NovaLauncher.Application.Models;

namespace NovaLauncher.App.Themes;

/// <summary>
/// WPF implementation that switches theme dictionaries at runtime.
/// </summary>
public sealed class WpfThemeService : IThemeService
{
    /// <summary>
    /// Merged dictionaries are matched against these exact relative paths through
    /// Source.OriginalString to find the old base dictionary to remove.
    /// </summary>
    private const string LightTheme = "Themes/LightTheme.xaml";
    private const string DarkTheme = "Themes/DarkTheme.xaml";
    /// <summary>
    /// Also serves as the fallback whenever a palette or accent string fails to parse; it equals
    /// the hutao palette's accent.
    /// </summary>
    private const string DefaultAccentColor = "#E45B66";
    private const string DefaultColorScheme = "hutao";

    /// <summary>
    /// Keys are matched case-insensitively, and each entry lists seventeen hex strings in the same
    /// positional order as the ThemePalette record, so the ninth value is the accent.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, ThemePalette> Palettes = new Dictionary<string, ThemePalette>(StringComparer.OrdinalIgnoreCase)
    {
        ["hutao"] = new ThemePalette("#160F12", "#0D090B", "#27181D", "#3A222A", "#FFF6EA", "#F2D8C9", "#B89285", "#51313B", "#E45B66", "#4B2027", "#FFD4A8", "#301D23", "#68414B", "#173B2D", "#4D3517", "#541C2B", "#FB7185"),
        ["windows-blue"] = new ThemePalette("#0F172A", "#0B1220", "#172238", "#243246", "#F8FAFC", "#D9E2EF", "#9AA8BC", "#2E3B50", "#3B82F6", "#193A5F", "#BFDBFE", "#223047", "#3A4960", "#123B2A", "#4A3710", "#4B1F24", "#F87171"),
        ["discord"] = new ThemePalette("#1E1F22", "#111214", "#2B2D31", "#35373C", "#F2F3F5", "#DBDEE1", "#949BA4", "#3F4147", "#5865F2", "#333A73", "#C9CDFB", "#383A40", "#4E5058", "#244534", "#55451F", "#552A2D", "#ED4245"),
        ["emerald"] = new ThemePalette("#081C18", "#061410", "#102B25", "#1E433A", "#F0FDF8", "#CDEFE4", "#8CB7A8", "#2D5A4E", "#34D399", "#164838", "#A7F3D0", "#17382F", "#347064", "#123B2A", "#4A3710", "#4B1F24", "#F87171"),
        ["ocean"] = new ThemePalette("#EEF9FF", "#FFFFFF", "#FFFFFF", "#DDF3FF", "#0B1F2A", "#214A5C", "#5F8292", "#B7DDEE", "#0891B2", "#CFFAFE", "#0E7490", "#F7FCFF", "#A8D7E8", "#DDF6E5", "#FFF0C2", "#FEE2E2", "#DC2626"),
        ["amber"] = new ThemePalette("#FFFBEB", "#FFF7D6", "#FFFFFF", "#FEF3C7", "#2B1B07", "#674112", "#976B2C", "#F3CF82", "#D97706", "#FDE68A", "#92400E", "#FFFCF1", "#E8C46D", "#DDF6E5", "#FFF0C2", "#FEE2E2", "#DC2626"),
        ["rose"] = new ThemePalette("#FFF5F7", "#FFFFFF", "#FFFFFF", "#FFE4E9", "#2A1218", "#65313F", "#986071", "#F5B8C5", "#E11D48", "#FFE4E6", "#BE123C", "#FFF9FA", "#F0A9B8", "#DCFCE7", "#FEF3C7", "#FEE2E2", "#DC2626"),
        ["graphite"] = new ThemePalette("#15171B", "#0E1116", "#20242B", "#2C323B", "#F4F6F8", "#D2D8E0", "#9AA3AD", "#3C4653", "#94A3B8", "#394454", "#E2E8F0", "#282F39", "#4A5565", "#173B2D", "#4A3710", "#4B1F24", "#F87171")
    };

    /// <summary>
    /// Lists only the real palette keys; alias names accepted by NormalizeColorScheme are not
    /// included.
    /// </summary>
    internal static IEnumerable<string> ColorSchemes => Palettes.Keys;

    /// <summary>
    /// Holds the enum's default value until ApplyThemeAsync is first called.
    /// </summary>
    public LauncherThemeMode CurrentTheme { get; private set; }
    public string CurrentAccentColor { get; private set; } = DefaultAccentColor;
    public string CurrentColorScheme { get; private set; } = DefaultColorScheme;

    public Task ApplyThemeAsync(LauncherThemeMode themeMode, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            // The default enum value is treated as HuTaoDark and gets the dark dictionary; every
            // other mode gets the light one.
            var themePath = (themeMode == default ? LauncherThemeMode.HuTaoDark : themeMode) == LauncherThemeMode.HuTaoDark ? DarkTheme : LightTheme;
            var dictionaries = System.Windows.Application.Current.Resources.MergedDictionaries;

            // Walks backwards so RemoveAt does not shift entries not yet visited, and removes
            // every copy of either base dictionary so repeated switches never stack them.
            for (var index = dictionaries.Count - 1; index >= 0; index--)
            {
                // Dictionaries created without a Source yield null here and are left in place.
                var source = dictionaries[index].Source?.OriginalString;
                if (source == LightTheme || source == DarkTheme)
                {
                    dictionaries.RemoveAt(index);
                }
            }

            dictionaries.Add(new System.Windows.ResourceDictionary { Source = new Uri(themePath, UriKind.Relative) });
            CurrentTheme = themeMode;
            // Reapplies the current scheme's brushes, which override the base dictionary just
            // loaded; without this the new dictionary's values would show through. A custom accent
            // is applied again over the palette's own.
            var palette = GetPalette(CurrentColorScheme);
            ApplyPalette(palette);
            // Both sides are normalized to uppercase #RRGGBB, so with the hutao palette a stored
            // "#E45B66" matches and is skipped, while a user's "#3B82F6" differs and is
            // re-derived.
            if (CurrentAccentColor != NormalizeColor(palette.Accent, DefaultAccentColor))
            {
                ApplyAccentResources(CurrentAccentColor);
            }
        });

        return Task.CompletedTask;
    }

    public Task ApplyAccentColorAsync(string accentColor, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            // Unparseable input falls back to the default accent, and any alpha is dropped, so
            // "#80E45B66" is stored as "#E45B66".
            CurrentAccentColor = NormalizeColor(accentColor, DefaultAccentColor);
            ApplyAccentResources(CurrentAccentColor);
        });

        return Task.CompletedTask;
    }

    public Task ApplyColorSchemeAsync(string colorScheme, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            var normalizedScheme = NormalizeColorScheme(colorScheme);
            var palette = GetPalette(normalizedScheme);
            // An unknown name still gets the default palette from GetPalette and is stored as the
            // default name, so CurrentColorScheme always names a real key.
            CurrentColorScheme = Palettes.ContainsKey(normalizedScheme) ? normalizedScheme : DefaultColorScheme;
            // Replaces any custom accent with the palette's own accent.
            CurrentAccentColor = NormalizeColor(palette.Accent, DefaultAccentColor);
            ApplyPalette(palette);
        });

        return Task.CompletedTask;
    }

    private static ThemePalette GetPalette(string colorScheme)
    {
        return Palettes.TryGetValue(NormalizeColorScheme(colorScheme), out var palette) ? palette : Palettes[DefaultColorScheme];
    }

    /// <summary>
    /// Returns the default for null or blank input; otherwise it trims, lowercases and maps alias
    /// names onto palette keys, so " Sakura " becomes "rose". Unknown names pass through unchanged.
    /// </summary>
    internal static string NormalizeColorScheme(string colorScheme)
    {
        if (string.IsNullOrWhiteSpace(colorScheme))
        {
            return DefaultColorScheme;
        }

        var normalized = colorScheme.Trim().ToLowerInvariant();
        return normalized switch
        {
            "midnight" => "windows-blue",
            "plum-blossom" => "hutao",
            "sakura" => "rose",
            "jade" => "emerald",
            "violet" => "discord",
            _ => normalized
        };
    }

    /// <summary>
    /// Overwrites all seventeen palette brushes, then derives the two on-color text brushes from
    /// the accent and danger colors by luminance.
    /// </summary>
    private static void ApplyPalette(ThemePalette palette)
    {
        var resources = System.Windows.Application.Current.Resources;

        SetBrush(resources, "WindowBackgroundBrush", palette.WindowBackground);
        SetBrush(resources, "SidebarBackgroundBrush", palette.SidebarBackground);
        SetBrush(resources, "SurfaceBrush", palette.Surface);
        SetBrush(resources, "SurfaceSubtleBrush", palette.SurfaceSubtle);
        SetBrush(resources, "PrimaryTextBrush", palette.PrimaryText);
        SetBrush(resources, "SecondaryTextBrush", palette.SecondaryText);
        SetBrush(resources, "MutedTextBrush", palette.MutedText);
        SetBrush(resources, "DividerBrush", palette.Divider);
        SetBrush(resources, "AccentBrush", palette.Accent);
        SetBrush(resources, "AccentSoftBrush", palette.AccentSoft);
        SetBrush(resources, "AccentTextBrush", palette.AccentText);
        SetBrush(resources, "InputBackgroundBrush", palette.InputBackground);
        SetBrush(resources, "InputBorderBrush", palette.InputBorder);
        SetBrush(resources, "SuccessSoftBrush", palette.SuccessSoft);
        SetBrush(resources, "WarningSoftBrush", palette.WarningSoft);
        SetBrush(resources, "DangerSoftBrush", palette.DangerSoft);
        SetBrush(resources, "DangerBrush", palette.Danger);

        var accent = ParseColor(palette.Accent, DefaultAccentColor);
        var danger = ParseColor(palette.Danger, "#DC2626");
        SetBrush(resources, "OnAccentTextBrush", GetReadableTextColor(accent));
        SetBrush(resources, "OnDangerTextBrush", GetReadableTextColor(danger));
        WindowTitleBarService.RefreshAllWindows();
    }

    /// <summary>
    /// Instead of taking palette values, derives the soft and text accent variants by mixing the
    /// accent toward the current background's side. A background below 0.45 luminance counts as
    /// dark; if WindowBackgroundBrush is missing or not a solid brush, a fixed dark color is
    /// assumed.
    /// </summary>
    private static void ApplyAccentResources(string accentColor)
    {
        var accent = ParseColor(accentColor, DefaultAccentColor);
        var resources = System.Windows.Application.Current.Resources;
        var currentBackground = resources["WindowBackgroundBrush"] as System.Windows.Media.SolidColorBrush;
        var isDarkBackground = GetRelativeLuminance(currentBackground?.Color ?? System.Windows.Media.Color.FromRgb(15, 23, 42)) < 0.45;

        resources["AccentBrush"] = CreateBrush(accent);
        // On dark backgrounds the soft variant moves 72% toward near-black; on light backgrounds
        // it moves 84% toward white.
        resources["AccentSoftBrush"] = CreateBrush(isDarkBackground
            ? Mix(accent, System.Windows.Media.Color.FromRgb(11, 18, 32), 0.72)
            : Mix(accent, System.Windows.Media.Colors.White, 0.84));
        // For example, #3B82F6 on a dark background mixes 46% toward white, giving red
        // 59×0.54+255×0.46 ≈ 149.
        resources["AccentTextBrush"] = CreateBrush(isDarkBackground
            ? Mix(accent, System.Windows.Media.Colors.White, 0.46)
            : Mix(accent, System.Windows.Media.Color.FromRgb(17, 24, 39), 0.18));
        resources["OnAccentTextBrush"] = CreateBrush(GetReadableTextColor(accent));
        WindowTitleBarService.RefreshAllWindows();
    }

    private static void SetBrush(System.Windows.ResourceDictionary resources, string key, string color)
    {
        // A palette entry that cannot be parsed falls back to the default accent color.
        resources[key] = CreateBrush(ParseColor(color, DefaultAccentColor));
    }

    private static void SetBrush(System.Windows.ResourceDictionary resources, string key, System.Windows.Media.Color color)
    {
        resources[key] = CreateBrush(color);
    }

    private static System.Windows.Media.SolidColorBrush CreateBrush(System.Windows.Media.Color color)
    {
        var brush = new System.Windows.Media.SolidColorBrush(color);
        // Freezing makes the brush immutable and usable from any thread. A new brush replaces the
        // resource entry rather than being mutated in place.
        brush.Freeze();
        return brush;
    }

    private static string NormalizeColor(string color, string fallback)
    {
        var parsed = ParseColor(color, fallback);
        // Emits uppercase #RRGGBB, ignoring alpha, so equal colors written differently compare
        // equal as strings.
        return $"#{parsed.R:X2}{parsed.G:X2}{parsed.B:X2}";
    }

    private static System.Windows.Media.Color ParseColor(string color, string fallback)
    {
        try
        {
            // Adds a missing leading '#', so "e45b66" parses. Only format and unsupported-value
            // errors fall back; the fallback strings themselves are constant hex values.
            return (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(color.StartsWith("#", StringComparison.Ordinal) ? color : "#" + color);
        }
        catch (Exception exception) when (exception is FormatException or NotSupportedException)
        {
            return (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(fallback);
        }
    }

    private static System.Windows.Media.Color GetReadableTextColor(System.Windows.Media.Color background)
    {
        var luminance = GetRelativeLuminance(background);
        // Above 0.55 luminance it picks near-black text, otherwise white. Amber #D97706 scores
        // about 0.28, so it gets white.
        return luminance > 0.55
            ? System.Windows.Media.Color.FromRgb(17, 24, 39)
            : System.Windows.Media.Colors.White;
    }

    private static double GetRelativeLuminance(System.Windows.Media.Color color)
    {
        static double Linear(byte component)
        {
            var value = component / 255d;
            // Converts an sRGB channel to linear light using the standard relative-luminance
            // curve.
            return value <= 0.03928 ? value / 12.92 : Math.Pow((value + 0.055) / 1.055, 2.4);
        }

        // Weights the channels by the standard luminance coefficients, giving 0 for black and 1
        // for white.
        return (0.2126 * Linear(color.R)) + (0.7152 * Linear(color.G)) + (0.0722 * Linear(color.B));
    }

    private static System.Windows.Media.Color Mix(System.Windows.Media.Color source, System.Windows.Media.Color target, double targetWeight)
    {
        // Clamping keeps each blend a convex combination, so the rounded channels stay within
        // 0..255 for the byte cast: weight 0 returns the source and 1 the target.
        targetWeight = Math.Clamp(targetWeight, 0d, 1d);
        var sourceWeight = 1d - targetWeight;
        return System.Windows.Media.Color.FromRgb(
            (byte)Math.Round((source.R * sourceWeight) + (target.R * targetWeight)),
            (byte)Math.Round((source.G * sourceWeight) + (target.G * targetWeight)),
            (byte)Math.Round((source.B * sourceWeight) + (target.B * targetWeight)));
    }

    /// <summary>
    /// Field order must match the positional arguments in the Palettes table. Every field is a hex
    /// string parsed later by ParseColor.
    /// </summary>
    private sealed record ThemePalette(
        string WindowBackground,
        string SidebarBackground,
        string Surface,
        string SurfaceSubtle,
        string PrimaryText,
        string SecondaryText,
        string MutedText,
        string Divider,
        string Accent,
        string AccentSoft,
        string AccentText,
        string InputBackground,
        string InputBorder,
        string SuccessSoft,
        string WarningSoft,
        string DangerSoft,
        string Danger);
}
