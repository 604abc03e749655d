/*
 * Cleans dictated text: removes zero-width characters, splits lower-to-upper joined words,
 * collapses whitespace, and adds a space after punctuation that touches a letter. It can keep
 * blank-line paragraph breaks, joining paragraphs with CRLF pairs. It also peels sentences off one
 * at a time, and a paragraph break wins when it comes first.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace SELVILOR.App.Services;

/// <summary>
/// ASR / light-post cleanup of dictated text: spacing after punctuation and sentence splitting.
/// </summary>
internal static partial class SentenceSpacing
{
    public static string NormalizeForCloudLight(string text, string style, bool translate)
    {
        // Only the friendly tone without translation keeps paragraphs; every other case is
        // flattened to one line.
        if (style == "friendly" && !translate)
            return NormalizeKeepingParagraphs(text);

        return Normalize(text);
    }

    /// <summary>
    /// Same as <see cref="Normalize"/>, but words within a paragraph are space-joined while every
    /// blank-line break survives. The Friendly tone keeps paragraph breaks, so flattening the
    /// whole text to one line here would drop work the prompt already asked for.
    /// </summary>
    public static string NormalizeKeepingParagraphs(string text)
    {
        if (string.IsNullOrEmpty(text))
            return text;

        // Each paragraph is normalized on its own, and paragraphs that end up empty are dropped. A
        // single newline is not a paragraph break and turns into a space.
        var paragraphs = BlankLines().Split(text)
            .Select(Normalize)
            .Where(p => p.Length > 0);

        return string.Join(ParagraphBreak, paragraphs);
    }

    /// <summary>Text inserted between paragraphs — one blank line, Windows line endings.</summary>
    public const string ParagraphBreak = "\r\n\r\n";

    public static string Normalize(string text)
    {
        if (string.IsNullOrEmpty(text))
            return text;

        // Zero-width characters go first so they cannot hide a word boundary or a punctuation mark
        // from the later steps.
        text = StripInvisible(text);
        // For example "szövegKész" becomes "szöveg Kész"; whitespace is collapsed afterwards, so
        // no double spaces remain.
        text = InsertMissingWordBoundaries(text);
        text = CollapseWhitespace(text);
        if (text.Length == 0)
            return text;

        var builder = new StringBuilder(text.Length + 16);
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            builder.Append(c);
            if (i + 1 >= text.Length)
                continue;
            // A space is added only when a letter follows directly: "Hello.world" becomes "Hello.
            // world", while "3.5" and "?!" stay as they are.
            if (IsSentencePunctuation(c) && char.IsLetter(text[i + 1]))
                builder.Append(' ');
        }

        return CollapseWhitespace(builder.ToString());
    }

    public static string WithLeadingSpaceIfNeeded(string text)
    {
        // Adds a leading space only when the text starts with a letter, so a chunk that begins
        // with punctuation or a digit stays attached.
        if (text.Length == 0 || char.IsWhiteSpace(text[0]) || !char.IsLetter(text[0]))
            return text;

        return " " + text;
    }

    /// <summary>
    /// Counts the same punctuation-then-letter pairs that Normalize separates; "a,b.c" gives 2.
    /// </summary>
    public static int CountPunctLetterCollisions(string text)
    {
        var n = 0;
        for (var i = 0; i + 1 < text.Length; i++)
        {
            if (IsSentencePunctuation(text[i]) && char.IsLetter(text[i + 1]))
                n++;
        }

        return n;
    }

    public static bool IsSentencePunctuation(char c) =>
        c is '.' or '!' or '?' or ',' or ';' or ':' or '…' or ')' or ']' or '}' or '"' or '»' or '–' or '—';

    public static bool IsSentenceEndPunctuation(char c) =>
        c is '.' or '!' or '?' or '…';

    public static bool TryTakeFirstSentence(string text, out string sentence, out string remainder)
    {
        sentence = "";
        remainder = "";
        if (string.IsNullOrEmpty(text))
            return false;

        var sentenceEnd = FindSentenceEndIndex(text);
        // Only the exact CRLF pair of ParagraphBreak is detected, which matches what
        // NormalizeKeepingParagraphs emits.
        var paragraphEnd = text.IndexOf(ParagraphBreak, StringComparison.Ordinal);

        // A paragraph break at or before the first sentence end wins, and the break itself is
        // trimmed off the remainder. A break at index 0 leaves the sentence empty, so false is
        // returned.
        if (paragraphEnd >= 0 && (sentenceEnd < 0 || paragraphEnd <= sentenceEnd))
        {
            sentence = text[..paragraphEnd];
            remainder = text[paragraphEnd..].TrimStart();
            return sentence.Length > 0;
        }

        // Text with no confirmed sentence end is treated as an unfinished sentence and is not
        // split.
        if (sentenceEnd < 0)
            return false;

        // For 'He said "Go." Then', the end is the dot, extended over the quote, which gives 'He
        // said "Go."' and the remainder "Then".
        sentenceEnd = IncludeTrailingClosers(text, sentenceEnd);
        sentence = text[..(sentenceEnd + 1)].TrimEnd();
        remainder = sentenceEnd + 1 < text.Length
            ? text[(sentenceEnd + 1)..].TrimStart()
            : "";
        return sentence.Length > 0;
    }

    private static int FindSentenceEndIndex(string text)
    {
        for (var i = 0; i < text.Length; i++)
        {
            if (!IsSentenceEndPunctuation(text[i]))
                continue;

            // A dot between digits, as in "3.14", does not end a sentence.
            if (text[i] == '.' && IsDecimalDot(text, i))
                continue;

            if (IsSentenceBoundaryAfter(text, i))
                return i;
        }

        return -1;
    }

    private static bool IsDecimalDot(string text, int dotIndex) =>
        dotIndex > 0 &&
        char.IsDigit(text[dotIndex - 1]) &&
        dotIndex + 1 < text.Length &&
        char.IsDigit(text[dotIndex + 1]);

    /// <summary>
    /// A boundary is the end of the text, whitespace, another end mark, or a closing quote or
    /// bracket. A letter right after the mark, as in "e.g", is no boundary.
    /// </summary>
    private static bool IsSentenceBoundaryAfter(string text, int punctIndex)
    {
        var afterIndex = punctIndex + 1;
        if (afterIndex >= text.Length)
            return true;

        var ch = text[afterIndex];
        return char.IsWhiteSpace(ch) || IsSentenceEndPunctuation(ch) || ch is '"' or '\'' or ')' or ']' or '}' or '»';
    }

    /// <summary>
    /// Closing quotes and brackets right after the end mark belong to the sentence.
    /// </summary>
    private static int IncludeTrailingClosers(string text, int endIndex)
    {
        while (endIndex + 1 < text.Length)
        {
            var ch = text[endIndex + 1];
            if (ch is '"' or '\'' or ')' or ']' or '}' or '»')
            {
                endIndex++;
                continue;
            }

            break;
        }

        return endIndex;
    }

    private static string InsertMissingWordBoundaries(string text)
    {
        return WordBoundaryCamel().Replace(text, "$1 $2");
    }

    /// <summary>
    /// The ranges cover ASCII and Latin-1 letters; a split happens only where a lowercase letter is
    /// directly followed by an uppercase one.
    /// </summary>
    [GeneratedRegex(@"([a-zà-öø-ÿ])([A-ZÀ-ÖØ-Þ])", RegexOptions.CultureInvariant)]
    private static partial Regex WordBoundaryCamel();

    private static string StripInvisible(string text)
    {
        return text.Replace("\u200B", "", StringComparison.Ordinal)
            .Replace("\u200C", "", StringComparison.Ordinal)
            .Replace("\uFEFF", "", StringComparison.Ordinal);
    }

    private static string CollapseWhitespace(string text)
    {
        return WhitespaceCollapse().Replace(text, " ").Trim();
    }

    [GeneratedRegex(@"\s+", RegexOptions.CultureInvariant)]
    private static partial Regex WhitespaceCollapse();

    /// <summary>
    /// Two or more line breaks, each optionally followed by spaces or tabs, form a paragraph
    /// boundary; "a\n \nb" splits into "a" and "b".
    /// </summary>
    [GeneratedRegex(@"(?:\r?\n[ \t]*){2,}", RegexOptions.CultureInvariant)]
    private static partial Regex BlankLines();

    // net48 has no regex source generator: the implementing parts of the [GeneratedRegex] methods above.
    private static readonly Regex WordBoundaryCamelRegex = new(@"([a-zà-öø-ÿ])([A-ZÀ-ÖØ-Þ])", RegexOptions.CultureInvariant | RegexOptions.Compiled);
    private static readonly Regex WhitespaceCollapseRegex = new(@"\s+", RegexOptions.CultureInvariant | RegexOptions.Compiled);
    private static readonly Regex BlankLinesRegex = new(@"(?:\r?\n[ \t]*){2,}", RegexOptions.CultureInvariant | RegexOptions.Compiled);

    private static partial Regex WordBoundaryCamel() => WordBoundaryCamelRegex;
    private static partial Regex WhitespaceCollapse() => WhitespaceCollapseRegex;
    private static partial Regex BlankLines() => BlankLinesRegex;
}
