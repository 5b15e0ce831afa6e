/*
 * Posts the text to the configured translation endpoint with source "auto" and plain-text format,
 * and returns the translatedText field of the JSON reply. A non-success status throws
 * HttpRequestException, and a reply without that field throws InvalidDataException.
 */
using System.Net.Http.Json;
using Microsoft.Extensions.Options;
using NovaLauncher.Application.Interfaces;
using NovaLauncher.Infrastructure.Configuration;

namespace NovaLauncher.Infrastructure.Community;

/// <summary>
/// Translates through a LibreTranslate-compatible service at <see cref="LauncherOptions.TranslationUrl" />.
/// Throws when the service fails or answers without a translation.
/// </summary>
public sealed class ContentTranslationService(
    HttpClient httpClient,
    IOptions<LauncherOptions> options) : IContentTranslationService
{
    public async Task<string> TranslateAsync(
        string text,
        string targetLanguage,
        CancellationToken cancellationToken = default)
    {
        using var response = await httpClient.PostAsJsonAsync(
                options.Value.TranslationUrl,
                new { q = text, source = "auto", target = targetLanguage, format = "text" },
                cancellationToken)
            .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var answer = await response.Content.ReadFromJsonAsync<TranslationResponse>(cancellationToken).ConfigureAwait(false);
        return answer?.TranslatedText ?? throw new InvalidDataException("The translation service returned no translated text.");
    }

    /// <summary>
    /// ReadFromJsonAsync without options uses web defaults, so a "translatedText" property binds to
    /// this record case-insensitively.
    /// </summary>
    private sealed record TranslationResponse(string? TranslatedText);
}
