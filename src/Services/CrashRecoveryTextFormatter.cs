/*
 * Turns crash-recovery state, recovery results and English crash summaries into localized display
 * text. FormatState and FormatResult pick a resource key from the state or the result's action and
 * fill it through Format. FormatState sends the report summary through FormatSummary first.
 * FormatSummary swaps a known English summary sentence for its translation by prefix and keeps any
 * trailing "First clue:" detail. All text comes from the injected localization service and is
 * formatted with the current culture.
 */
using System.Globalization;
using NovaLauncher.App.Localization;
using NovaLauncher.Application.Models;

namespace NovaLauncher.App.Services;

public sealed class CrashRecoveryTextFormatter(ILocalizationService localizationService)
{
    /// <summary>
    /// English summary sentences paired with their localization keys, checked in this order. The
    /// ordinal prefix match in FormatSummary needs exact case and punctuation, so editing a
    /// sentence here or where summaries are produced breaks the translation for it.
    /// </summary>
    private static readonly IReadOnlyList<(string Prefix, string Key)> SummaryMappings =
    [
        ("Minecraft ran out of memory. Increase allocated RAM or reduce heavy mods/resource packs.", "CrashSummaryOutOfMemory"),
        ("The JVM spent too much time collecting garbage. Lower Xms, increase Xmx carefully, or reduce heavy mods/resource packs.", "CrashSummaryGcOverhead"),
        ("A mixin failed to apply. This usually indicates an incompatible mod or loader version.", "CrashSummaryMixinFailure"),
        ("A mod failed during loading. Check the named mod, its dependencies, and the Minecraft/loader version.", "CrashSummaryModLoadingFailure"),
        ("A mod or loader library is incompatible with this Minecraft or Java version.", "CrashSummaryIncompatibleClass"),
        ("A required class was missing. Check required mod dependencies and loader compatibility.", "CrashSummaryMissingClass"),
        ("A required class could not be loaded. Check mod dependencies and Minecraft version compatibility.", "CrashSummaryClassNotFound"),
        ("Minecraft could not download a required file. Check network connectivity and repair the instance.", "CrashSummaryDownloadFailure"),
        ("A graphics/OpenGL error was detected. Check GPU drivers, shader packs, and resource packs.", "CrashSummaryGraphicsFailure"),
        ("The JVM crashed natively. Check GPU drivers, Java version, and native libraries.", "CrashSummaryNativeFailure"),
        ("Minecraft generated a crash report. Review the crash file for the full stack trace.", "CrashSummaryGenericReport")
    ];

    public string FormatState(CrashRecoveryState state)
    {
        // With no report there is nothing to summarize, so a suspected mod is not shown either.
        if (state.Report is null)
        {
            return Text("CrashRecoveryNoRecordedCrash");
        }

        string summary = FormatSummary(state.Report.Summary);
        // A resolved report takes precedence, so a suspected mod is not offered once the crash is
        // marked resolved.
        if (state.Report.IsResolved)
        {
            return Format("CrashRecoveryResolvedFormat", summary);
        }

        // Resource arguments are summary as {0}, mod name as {1} and file name as {2}; without a
        // suspect the text suggests safe mode instead.
        return state.SuspectedMod is null
            ? Format("CrashRecoverySafeModeSuggestionFormat", summary)
            : Format("CrashRecoverySuspectedModFormat", summary, state.SuspectedMod.Name, state.SuspectedMod.FileName);
    }

    /// <summary>
    /// Action strings are matched exactly and case-sensitively. The zero-count safe-mode guard must
    /// stay above the general safe-mode arm, or it would never be reached. Unknown actions fall
    /// back to the result's own Message, untranslated.
    /// </summary>
    public string FormatResult(CrashRecoveryResult result) =>
        result.Action switch
        {
            "disable-suspected-mod" => Text("CrashRecoveryDisabledSuspectResult"),
            "safe-mode" when result.AffectedModCount == 0 => Text("CrashRecoverySafeModeAlreadyActiveResult"),
            "safe-mode" => Format("CrashRecoverySafeModeResultFormat", result.AffectedModCount),
            "restore-latest-backup" => Text("CrashRecoveryRestoreResult"),
            "export-diagnostics" => Format("CrashRecoveryExportResultFormat", result.OutputPath ?? string.Empty),
            _ => result.Message
        };

    /// <summary>
    /// Example: "Minecraft ran out of memory. Increase allocated RAM or reduce heavy mods/resource
    /// packs. First clue: OutOfMemoryError" matches the first entry. The remainder "First clue:
    /// OutOfMemoryError" yields the first-clue format with the translated sentence and
    /// "OutOfMemoryError". Any other remainder is dropped, leaving only the translated sentence.
    /// </summary>
    public string FormatSummary(string summary)
    {
        foreach ((string prefix, string key) in SummaryMappings)
        {
            if (!summary.StartsWith(prefix, StringComparison.Ordinal))
            {
                continue;
            }

            string translatedSummary = Text(key);
            string details = summary[prefix.Length..].Trim();
            return details.StartsWith("First clue:", StringComparison.OrdinalIgnoreCase)
                ? Format("CrashSummaryFirstClueFormat", translatedSummary, details["First clue:".Length..].Trim())
                : translatedSummary;
        }

        // Summaries with no known prefix are shown unchanged, in the language they arrived in.
        return summary;
    }

    private string Text(string key) => localizationService.GetString(key);

    /// <summary>
    /// Each resource string's placeholders must fit the argument count, because string.Format
    /// throws FormatException when a placeholder index exceeds the arguments.
    /// </summary>
    private string Format(string key, params object[] arguments) => string.Format(CultureInfo.CurrentCulture, Text(key), arguments);
}
