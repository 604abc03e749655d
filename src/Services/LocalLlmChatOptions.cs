namespace SELVILOR.App.Services;

/// <summary>Sampling settings of one local chat request.</summary>
internal sealed record LocalLlmChatOptions(double Temperature, int MaxTokens)
{
    /// <summary>
    /// A refined text is about as long as the dictation; the token budget follows the input length
    /// (Hungarian needs more tokens per character than English) with room for a business rewrite.
    /// </summary>
    public static LocalLlmChatOptions ForRefine(int inputChars, string lang, string style)
    {
        var charsPerToken = lang == "hu" ? 2 : 3;
        var tokens = inputChars / charsPerToken * (style == "business" ? 2 : 1) + 256;
        return new LocalLlmChatOptions(0.2, Math.Clamp(tokens, 256, LocalLlmDefaults.MaxOutputTokens));
    }

    public static LocalLlmChatOptions ForTranslate() => new(0.2, LocalLlmDefaults.MaxOutputTokens);
}
