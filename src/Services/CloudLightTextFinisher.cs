using SELVILOR.App.Config;

namespace SELVILOR.App.Services;

/// <summary>
/// The deterministic finish of a cloud light answer before it is delivered: the language fixups
/// the local path gives its text, then spacing (friendly dictation keeps its paragraphs).
/// </summary>
internal static class CloudLightTextFinisher
{
    public static string Prepare(string text, string asrLanguage, string? style, bool isTranslate, bool enableGeminate)
    {
        var normalizedStyle = RefinePrompts.NormalizeStyle(style);
        text = text.Trim();
        if (isTranslate)
        {
            text = EnglishRefineFixups.ApplyText(text, normalizedStyle);
        }
        else
        {
            // Raw dictation gets the same filler cleanup as the local raw path.
            if (normalizedStyle == "raw")
                text = RawSpeechFillerCleanup.Apply(text, RefinePrompts.NormalizeLanguage(asrLanguage));
            text = DictationLanguageFixups.Apply(text, asrLanguage, normalizedStyle, enableGeminate);
        }

        return SentenceSpacing.NormalizeForCloudLight(text, normalizedStyle, isTranslate);
    }
}
