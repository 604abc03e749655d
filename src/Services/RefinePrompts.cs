/*
 * Maps language and dictation-style settings onto a small fixed set of values and builds
 * instruction prompts for a local LLM from StylePromptSpec parts. Refinement prompts exist in
 * Hungarian and English, and the translation prompt turns Hungarian dictation into English. The
 * "raw" style switches refinement off and selects a plain, faithful translation.
 */
namespace SELVILOR.App.Services;

using GarriRa.Prompts;
using SELVILOR.App.Config;

internal static class RefinePrompts
{
    public static string NormalizeLanguage(string asrLanguage)
    {
        // Any value other than "en", including null or empty, falls back to "hu".
        return string.Equals(asrLanguage, "en", StringComparison.OrdinalIgnoreCase)
            ? "en"
            : "hu";
    }

    public static string NormalizeStyle(string? style)
    {
        // Null, empty and unknown styles all become "raw".
        return (style?.Trim().ToLowerInvariant()) switch
        {
            "business" => "business",
            "friendly" => "friendly",
            "raw" => "raw",
            _ => "raw",
        };
    }

    /// <summary>Single dictation tone control — syncs Ai.Style and Features.AiRefine together.</summary>
    public static void ApplyDictationTone(AppConfig config, string? style)
    {
        var normalized = NormalizeStyle(style);
        config.Ai.Style = normalized;
        // Only "business" and "friendly" enable AI refinement, so the stored style and the feature
        // flag always agree.
        AiFeature.SetRefineEnabled(config, normalized != "raw");
    }

    internal static string PolishStyle(string? style)
    {
        // The prompt builders have no raw variant, so "raw" and unknown styles get the friendly
        // wording here.
        return NormalizeStyle(style) == "business" ? "business" : "friendly";
    }

    internal static string BuildHungarianRefineInstructionsForLocalLlm(string? style)
    {
        var polish = PolishStyle(style);
        var styleLabel = StylePromptSpec.Label("hu", polish);

        // Each prompt stacks a task line, a style definition, core rules, examples and an output
        // constraint. TrimEnd on each inserted part keeps the blank lines between sections even.
        return $"""
Feladat: az alábbi diktált szöveget írd át {styleLabel} stílusban, kész, beillesztésre szánt magyar szöveggé.

{StylePromptSpec.StyleDefinition("hu", polish).TrimEnd()}

{StylePromptSpec.CoreRules("hu", PromptSource.Transcript).TrimEnd()}

Példák ({styleLabel}):

{StylePromptSpec.FormatExamples("hu", polish, contrast: false)}

Kimenet: csak a kész szöveg magyarul, címke, idézőjel és magyarázat nélkül.
""";
    }

    internal static string BuildEnglishRefineInstructionsForLocalLlm(string? style)
    {
        var polish = PolishStyle(style);
        var styleLabel = StylePromptSpec.Label("en", polish);

        return $"""
Task: rewrite the dictated text below in the {styleLabel} style, as finished English text ready to paste.

{StylePromptSpec.StyleDefinition("en", polish).TrimEnd()}

{StylePromptSpec.CoreRules("en", PromptSource.Transcript).TrimEnd()}

Examples ({styleLabel}):

{StylePromptSpec.FormatExamples("en", polish, contrast: false)}

Output: only the finished text in English, with no label, quotes or explanation.
""";
    }

    internal static string BuildTranslateInstructionsForLocalLlm(string? style)
    {
        // Raw translation uses its own rule set, with no examples and no style label.
        if (NormalizeStyle(style) == "raw")
            return $"""
Task: translate the Hungarian dictation below into English, faithfully.

{StylePromptSpec.RawTranslateRules().TrimEnd()}

Output: only the English translation, with no label, quotes or explanation. Never output Hungarian.
""";

        var polish = PolishStyle(style);
        var styleLabel = StylePromptSpec.Label("en", polish);

        return $"""
Task: translate the Hungarian dictation below into English in the {styleLabel} style, as a finished message ready to paste.

{StylePromptSpec.TranslateStyleDefinition(polish).TrimEnd()}

{StylePromptSpec.TranslateCoreRules(PromptSource.Transcript).TrimEnd()}

Examples ({styleLabel}):

{StylePromptSpec.FormatExamples("translate", polish, contrast: false)}

Output: only the finished English text, with no label, quotes or explanation. Never output Hungarian.
""";
    }
}
