using System.Text.RegularExpressions;

namespace SELVILOR.App.Services;

/// <summary>
/// Turns selected text (in the result panel, or in the window in front for quick-add) into the
/// "From" of a dictionary entry: a word or a short phrase.
/// </summary>
internal static class TranscriptSelection
{
    /// <summary>Longest text an entry takes; a longer selection is refused as too long.</summary>
    public const int MaxLength = 100;

    /// <summary>Spaces, sentence punctuation, quotes and brackets that a selection drags along at its ends.</summary>
    private static readonly char[] EdgeChars =
        [' ', '.', ',', ';', ':', '!', '?', '…', '"', '\'', '„', '”', '“', '»', '«', '(', ')', '[', ']'];

    private static readonly Regex WhitespaceRun = new(@"\s+", RegexOptions.Compiled);

    /// <summary>
    /// Line breaks and runs of whitespace become single spaces, and the edge characters are cut from
    /// both ends: " the word.\r\n" gives "the word". Null gives "".
    /// </summary>
    public static string TrimForDictionary(string? text)
        => string.IsNullOrEmpty(text) ? "" : WhitespaceRun.Replace(text, " ").Trim(EdgeChars);

    /// <summary>True when the trimmed selection is neither empty nor longer than <see cref="MaxLength"/>.</summary>
    public static bool IsValidForDictionary(string? text)
    {
        var trimmed = TrimForDictionary(text);
        return trimmed.Length > 0 && trimmed.Length <= MaxLength;
    }
}
