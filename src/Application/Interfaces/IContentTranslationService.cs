/*
 * Translates a text into a target language and returns the translated string.
 */
namespace NovaLauncher.Application.Interfaces;

public interface IContentTranslationService
{
    Task<string> TranslateAsync(string text, string targetLanguage, CancellationToken cancellationToken = default);
}
