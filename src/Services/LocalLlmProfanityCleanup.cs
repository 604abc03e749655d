/*
 * Checks polished local-model output for swearing in the chosen language, asks the local model
 * once to rewrite a text that has some, then cuts out by regex whatever matches remain. CleanAsync
 * drives the path: ContainsProfanity tests the text, TryRewriteAsync streams the answer to the
 * prompt from BuildPrompt, and Strip removes the words and tidies the punctuation. Pattern uses
 * the Hungarian list only for "hu" and the English list for every other language value.
 */
using System.Text.RegularExpressions;
using GarriRa.Prompts;
using SELVILOR.App.Config;

namespace SELVILOR.App.Services;

/// <summary>
/// Last check on polished local output: swearing and insults must not reach the pasted text (rule 1
/// of the style prompts). A text that still has them is rewritten once by the local model; whatever
/// the model leaves (or when it can't run) is cut out word by word.
/// </summary>
internal static class LocalLlmProfanityCleanup
{
    /// <summary>
    /// IgnoreCase with CultureInvariant makes uppercase forms match whatever the current culture
    /// is.
    /// </summary>
    private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

    // Stems only where no everyday word shares them ("szar" is exact, as "szarvas" is a deer).
    private static readonly Regex English = Word(
        @"motherfuck\p{L}*|fuck\p{L}*|bullshit\p{L}*|shit\p{L}*|asshole\p{L}*|bastard\p{L}*|bitch\p{L}*|" +
        @"cunt\p{L}*|goddamn\p{L}*|damn\p{L}*|crap\p{L}*|pissed(?:\s+off)?|idiot\p{L}*|moron\p{L}*");

    private static readonly Regex Hungarian = Word(
        @"kurv\p{L}*|bazmeg|bazdmeg|basz\p{L}*|fasz\p{L}*|geci\p{L}*|köcsög\p{L}*|rohadék\p{L}*|rohadj\p{L}*|" +
        @"pics[aá]\p{L}*|szar|szart|szarság\p{L}*|szaros\p{L}*|leszar\p{L}*|anyádat|idióta\p{L}*|hülye\p{L}*|" +
        @"barom|baromság\p{L}*|dögölj\p{L}*|elcsesz\p{L}*|segg\p{L}*");

    public static async Task<string> CleanAsync(string text, string lang, string? style, AppConfig config, CancellationToken ct)
    {
        // Blank or clean text is returned as it is, with no model call.
        if (string.IsNullOrWhiteSpace(text) || !ContainsProfanity(text, lang))
            return text;

        AppLogger.Info($"Local profanity cleanup: swearing left in the {lang} output — cleaning");
        // The model is asked only in local backend mode; otherwise rewritten stays null and the
        // original text goes on to the second check.
        var rewritten = AiBackendMode.IsLocal(config)
            ? await TryRewriteAsync(text, lang, style, config, ct).ConfigureAwait(false)
            : null;
        var result = rewritten ?? text;
        // The result is checked again, so a null rewrite or one that kept swearing still ends in
        // Strip.
        return ContainsProfanity(result, lang) ? Strip(result, lang) : result;
    }

    internal static bool ContainsProfanity(string text, string lang) => Pattern(lang).IsMatch(text);

    private static async Task<string?> TryRewriteAsync(
        string text, string lang, string? style, AppConfig config, CancellationToken ct)
    {
        try
        {
            var client = await LocalLlmChatClient.GetSharedAsync(config, ct).ConfigureAwait(false);
            // The budget follows the input length, e.g. 300 characters of Hungarian in a
            // non-business style give 300 / 2 + 256 = 406 tokens.
            var options = LocalLlmChatOptions.ForRefine(text.Length, lang, RefinePrompts.NormalizeStyle(style));
            var sb = new StringBuilder();
            // Line endings in each delta become spaces, so the rewrite comes back as a single
            // line.
            await foreach (var delta in client.StreamChatAsync(BuildPrompt(text, lang, style), config, ct, null, options)
                               .ConfigureAwait(false))
                StreamTextAccumulator.AppendLocalDelta(sb, delta.ReplaceLineEndings(" "));

            var rewritten = sb.ToString().Trim();
            // An empty answer counts as a failed rewrite, and the caller falls back to stripping.
            return rewritten.Length == 0 ? null : rewritten;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is not caught here and reaches the caller; any other error is logged
            // and yields null.
            AppLogger.Warn("Local profanity cleanup: model rewrite failed — " + ex.Message);
            return null;
        }
    }

    private static string BuildPrompt(string text, string lang, string? style)
    {
        var label = StylePromptSpec.Label(lang, RefinePrompts.PolishStyle(style));
        var task = lang == "hu"
            ? $"Az alábbi {label} stílusú szövegben káromkodás vagy sértő szó maradt. Írd át úgy, hogy egy se maradjon benne; az érzés és a mondanivaló maradjon, minden más szó változatlan. Csak a kész szöveget add vissza."
            : $"Swearing or an insult is left in the {label} text below. Rewrite it without any; keep the feeling and the message, and every other word as it is. Output only the finished text.";
        return $"{task}\n\n<transcript>\n{text.Trim()}\n</transcript>";
    }

    /// <summary>Cuts the words out and tidies the spaces and commas they leave.</summary>
    private static string Strip(string text, string lang)
    {
        // Example: "Damn, it broke." becomes ", it broke.", the leading comma and space are
        // trimmed, and the first letter is raised to give "It broke."
        text = Pattern(lang).Replace(text, "");
        text = Regex.Replace(text, @"[ \t]{2,}", " ");
        text = Regex.Replace(text, @"[ \t]+([,.!?;:])", "$1");
        text = Regex.Replace(text, @",+([.!?])", "$1");
        text = Regex.Replace(text, @",{2,}", ",");
        text = Regex.Replace(text, @"^[\s,;:]+", "").Trim();
        return text.Length > 0 ? char.ToUpperInvariant(text[0]) + text.Substring(1) : text;
    }

    private static Regex Pattern(string lang) => lang == "hu" ? Hungarian : English;

    /// <summary>
    /// The lookarounds on \p{L} reject a match that has a letter right before or after it, so
    /// "szar" does not match inside "szarvas".
    /// </summary>
    private static Regex Word(string alternatives) => new($@"(?<!\p{{L}})(?:{alternatives})(?!\p{{L}})", Options);
}
