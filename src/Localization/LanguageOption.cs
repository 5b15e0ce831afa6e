namespace NovaLauncher.App.Localization;

public sealed record LanguageOption(string Code, string DisplayName);
