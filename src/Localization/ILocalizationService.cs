/*
 * Contract for switching the UI language at runtime, listing the choices, and looking up localized
 * strings by key.
 */
using System.Collections.Generic;

namespace NovaLauncher.App.Localization;

public interface ILocalizationService
{
    IReadOnlyList<LanguageOption> SupportedLanguages { get; }

    string CurrentLanguage { get; }

    event EventHandler LanguageChanged;

    void ApplyLanguage(string language);

    string GetString(string key);
}
