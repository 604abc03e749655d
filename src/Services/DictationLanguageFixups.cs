namespace SELVILOR.App.Services;

/// <summary>
/// The deterministic fixups of the text's language, run on the raw transcript and on a local
/// refine's result: English text gets the English fixups, any other language the Hungarian ones
/// (with the Hunspell geminate pass when the setting is on).
/// </summary>
internal static class DictationLanguageFixups
{
    public static string Apply(string text, string asrLanguage, string style, bool enableGeminate)
        => RefinePrompts.NormalizeLanguage(asrLanguage) == "en"
            ? EnglishRefineFixups.ApplyText(text, style)
            : HungarianRefineFixups.ApplyText(text, style, enableGeminate);
}
