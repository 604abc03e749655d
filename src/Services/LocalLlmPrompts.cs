using GarriRa.Prompts;

namespace SELVILOR.App.Services;

/// <summary>
/// The single user message sent to the local model: the instructions from RefinePrompts, the
/// transcript between &lt;transcript&gt; tags, then the closing reminder. Gemma has no system role,
/// so everything goes in one user turn.
/// </summary>
internal static class LocalLlmPrompts
{
    /// <param name="lang">Normalized language, "hu" or "en".</param>
    /// <param name="style">The configured style; raw is polished as friendly.</param>
    public static string BuildRefine(string whisperText, string lang, string? style)
    {
        var instructions = lang == "en"
            ? RefinePrompts.BuildEnglishRefineInstructionsForLocalLlm(style)
            : RefinePrompts.BuildHungarianRefineInstructionsForLocalLlm(style);
        var label = StylePromptSpec.Label(lang, RefinePrompts.PolishStyle(style));
        return Compose(instructions, whisperText, StylePromptSpec.RefineClosingLine(lang, label));
    }

    public static string BuildTranslate(string hungarianText, string? style)
    {
        var closing = RefinePrompts.NormalizeStyle(style) == "raw"
            ? "Translate the Hungarian transcript above into English, faithfully. Never output Hungarian."
            : StylePromptSpec.TranslateClosingLine(StylePromptSpec.Label("en", RefinePrompts.PolishStyle(style)));
        return Compose(RefinePrompts.BuildTranslateInstructionsForLocalLlm(style), hungarianText, closing);
    }

    private static string Compose(string instructions, string transcript, string closing) =>
        $"{instructions.TrimEnd()}\n\n<transcript>\n{transcript.Trim()}\n</transcript>\n\n{closing}";
}
