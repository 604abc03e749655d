/*
 * Removes speech stalls from a raw-style transcript before it is pasted: English rules apply when
 * the language normalizes to "en", and Hungarian rules apply to every other language.
 * StripStallToken removes each filler in several passes chosen by the commas around it, and
 * NormalizePunctuationAndSpaces then repairs the commas and spaces left behind.
 */
using System.Text.RegularExpressions;

namespace SELVILOR.App.Services;

/// <summary>
/// Targeted speech-stall cleanup for Raw style before deterministic paste cleanup.
/// Hungarian "hát" is only removed between commas.
/// </summary>
internal static class RawSpeechFillerCleanup
{
    /// <summary>
    /// Token edges must not touch any Unicode letter, so a filler inside a longer word is left
    /// alone.
    /// </summary>
    private const string BeforeWord = @"(?<![\p{L}])";
    private const string AfterWord = @"(?![\p{L}])";

    public static string Apply(string text, string lang)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return text;
        }

        text = RefinePrompts.NormalizeLanguage(lang) == "en"
            ? RemoveEnglishFillers(text)
            : RemoveHungarianFillers(text);
        return NormalizePunctuationAndSpaces(text);
    }

    private static string RemoveHungarianFillers(string text)
    {
        // öö+ needs two or more ö, so a single ö is kept.
        text = StripStallToken(text, @"öö+");
        text = StripStallToken(text, "izé");
        text = Regex.Replace(
            text,
            @",\s*hát\s*,",
            ", ",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        return text;
    }

    private static string RemoveEnglishFillers(string text)
    {
        // Each filler may repeat its last letter, so "ummm" and "uhh" are removed too.
        text = StripStallToken(text, @"(?:uh+|um+|er+|ah+)");
        // "like" is also an ordinary word, so, as "hát", it is removed only when it stands alone
        // between commas.
        text = Regex.Replace(
            text,
            @",\s*like\s*,",
            ", ",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        return text;
    }

    /// <summary>
    /// Passes run from most to least specific: ", öö, jó" becomes ", jó"; a token after a comma
    /// keeps that comma; a token after a sentence end drops its trailing comma ("Done. Um, next"
    /// becomes "Done. next"); any token still left becomes a space.
    /// </summary>
    private static string StripStallToken(string text, string tokenPattern)
    {
        var word = BeforeWord + tokenPattern + AfterWord;
        const RegexOptions regexOptions = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
        text = Regex.Replace(text, @",\s*" + word + @"\s*,", ", ", regexOptions);
        text = Regex.Replace(text, @",\s*" + word + @"(?=\s)", ", ", regexOptions);
        text = Regex.Replace(text, @"(?<=[.!?])\s*" + word + @"\s*,\s*", " ", regexOptions);
        text = Regex.Replace(text, word, " ", regexOptions);
        return text;
    }

    /// <summary>
    /// Spaces and tabs collapse first, then repeated commas merge, a comma after a sentence end is
    /// dropped, spaces before a comma move after it, a trailing comma followed by whitespace is
    /// cut, and a leading comma is stripped.
    /// </summary>
    private static string NormalizePunctuationAndSpaces(string text)
    {
        text = Regex.Replace(text, @"[ \t]+", " ");
        text = Regex.Replace(text, @",\s*,+", ", ");
        text = Regex.Replace(text, @"([.!?])\s+,", "$1 ");
        text = Regex.Replace(text, @"\s+,", ", ");
        text = Regex.Replace(text, @",\s+$", "");
        text = Regex.Replace(text, @"^\s*,\s*", "");
        return text.Trim();
    }
}
