using System.Text.RegularExpressions;
using SELVILOR.App.Localization;

namespace SELVILOR.App.Services;

/// <summary>
/// The HU→EN translation must deliver English. A model that answers in Hungarian (copies the
/// dictation, or "translates" only part of it) is caught here and refused, so Hungarian is never
/// passed off as the translation.
/// </summary>
internal static class TranslateOutputGuard
{
    private static readonly Regex Word = new(@"\p{L}+", RegexOptions.CultureInvariant);

    /// <summary>
    /// Common Hungarian words that are not English words too ("a", "is", "de", "ha" and the like
    /// are left out for that reason).
    /// </summary>
    private static readonly HashSet<string> HungarianWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "és", "hogy", "nem", "egy", "az", "azt", "ezt", "vagy", "mert", "csak", "már", "még",
        "nagyon", "kérem", "kérlek", "köszönöm", "igen", "nincs", "van", "volt", "lesz", "lenne",
        "amit", "ami", "aki", "akkor", "ezért", "úgyhogy", "szóval", "holnap", "tegnap", "nekem",
        "neked", "vagyok", "vannak", "kell", "lehet", "majd", "itt", "ott", "most", "mindig",
        "sosem", "semmi", "valami", "minden", "szerintem", "jó", "rossz", "szia", "helló", "ő",
        "én", "te", "mi", "ti", "ők", "ön", "önnek", "miért", "hol", "mikor", "hogyan", "ebben",
        "arra", "erre", "után", "előtt", "között", "alatt", "felett", "nélkül", "szerint",
    };

    private const string HungarianLetters = "áéíóöőúüű";

    /// <summary>
    /// Hungarian when at least a quarter of the words are Hungarian (a common Hungarian word or one
    /// with Hungarian accents, each counted once), with at least two such words (or every word of a
    /// one-word answer). The threshold leaves room for the Hungarian names an English translation
    /// keeps ("Mr. Szabó", "Dóri").
    /// </summary>
    public static bool LooksLikeHungarianOutput(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return false;

        var words = Word.Matches(text).Cast<Match>().Select(m => m.Value).ToList();
        if (words.Count == 0)
            return false;

        var needed = Math.Min(2, words.Count);
        var hungarian = words.Count(w =>
            HungarianWords.Contains(w) || w.ToLowerInvariant().IndexOfAny(HungarianLetters.ToCharArray()) >= 0);
        return hungarian >= needed && hungarian * 4 >= words.Count;
    }

    /// <summary>Throws when the text looks Hungarian; any other text passes.</summary>
    public static void RejectIfHungarianOutput(string? text)
    {
        if (!LooksLikeHungarianOutput(text))
            return;

        AppLogger.Warn($"Translate guard: output is Hungarian ({text!.Length} chars) — rejected");
        throw new InvalidOperationException(Lang.T("error_translate_failed"));
    }

    /// <summary>Appended to the user message of a second try after Hungarian output.</summary>
    public static string BuildRetryUserSuffix() =>
        "\n\nYour previous answer was not in English. Answer in English only: translate every " +
        "Hungarian word, keep only names of people and brands, and output no Hungarian at all.";
}
