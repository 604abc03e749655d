using System.Text.RegularExpressions;

namespace SELVILOR.App.Services;

/// <summary>
/// Phrases Whisper is known to invent over silence or noise: video outros, subtitle credits and
/// bracketed sound tags. A match only makes a segment suspect; HallucinationGate drops it when it
/// is also quiet or low-confidence.
/// </summary>
internal static class TranscriptHallucinationFilter
{
    /// <summary>Whole-segment phrases, compared after lowercasing and dropping punctuation.</summary>
    private static readonly HashSet<string> Phrases = new(StringComparer.Ordinal)
    {
        "you", "bye", "bye bye", "thank you", "thank you very much", "thank you so much",
        "thanks for watching", "thank you for watching", "thank you so much for watching",
        "thanks for listening", "thank you for listening", "please subscribe",
        "subscribe to my channel", "like and subscribe", "see you next time",
        "see you in the next video",
        "köszönöm", "köszönöm szépen", "köszönöm a figyelmet", "köszönöm szépen a figyelmet",
        "köszönjük a figyelmet", "köszönöm hogy megnézted", "köszönöm hogy megnézték",
        "köszönöm hogy végignézted", "iratkozz fel", "iratkozzatok fel", "sziasztok", "viszlát",
        "sziasztok viszlát",
    };

    /// <summary>Credits that are never dictated; a segment holding one is suspect whatever else it says.</summary>
    private static readonly string[] Markers =
    {
        "amara.org", "felirat", "subtitles by", "subtitled by", "captions by", "translated by",
        "www.", "http",
    };

    /// <summary>A segment that is only a sound tag: [Music], (zene), *applause*, ♪ …, [BLANK_AUDIO].</summary>
    private static readonly Regex SoundTag = new(@"^\s*([\[(*♪].*[\])*♪]|♪+)\s*$", RegexOptions.Compiled);

    private static readonly Regex NonWord = new(@"[^\p{L}\p{N}\s]+", RegexOptions.Compiled);
    private static readonly Regex Spaces = new(@"\s+", RegexOptions.Compiled);

    public static bool IsKnownHallucinationPhrase(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return false;

        if (SoundTag.IsMatch(text))
            return true;

        var lower = text.Trim().ToLowerInvariant();
        foreach (var marker in Markers)
        {
            if (lower.Contains(marker))
                return true;
        }

        var words = Spaces.Replace(NonWord.Replace(lower, " "), " ").Trim();
        return Phrases.Contains(words);
    }
}
