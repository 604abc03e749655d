using System.Text.RegularExpressions;

namespace SELVILOR.App.Services;

/// <summary>
/// Deterministic fixes on English model output (refine and translation): a leading label or
/// wrapping quotes the model added, the lowercase pronoun "i", and, outside the raw style, the
/// casual "gonna / wanna / gotta".
/// </summary>
internal static class EnglishRefineFixups
{
    private const RegexOptions Options = RegexOptions.CultureInvariant;

    private static readonly Regex LeadingLabel = new(
        @"^\s*(?:output|translation|english|friendly|business)\s*:\s*", Options | RegexOptions.IgnoreCase);

    /// <summary>"i", "i'm", "i've", "i'd", "i'll" as whole words; "i.e." is left alone.</summary>
    private static readonly Regex LowercasePronoun = new(
        @"(?<![\p{L}\p{N}'’])i(?=(?:['’](?:m|ve|d|ll))?(?![\p{L}\p{N}'’])(?!\.\p{L}))", Options);

    private static readonly (Regex Pattern, string Replacement)[] CasualForms =
    [
        (new Regex(@"(?<![\p{L}])([Gg])onna(?![\p{L}])", Options), "$1oing to"),
        (new Regex(@"(?<![\p{L}])([Ww])anna(?![\p{L}])", Options), "$1ant to"),
        (new Regex(@"(?<![\p{L}])([Gg])otta(?![\p{L}])", Options), "$1ot to"),
    ];

    public static string ApplyText(string text, string? style)
    {
        if (string.IsNullOrWhiteSpace(text))
            return text;

        text = LeadingLabel.Replace(text, "", 1);
        text = StripWrappingQuotes(text.Trim());
        return ApplyWordFixes(text, RefinePrompts.NormalizeStyle(style));
    }

    /// <summary>
    /// A delta is fixed on its own, with the last character of the previous delta as its left
    /// context; model tokens rarely split a word, so the end of a delta counts as a word end.
    /// Labels and quotes are not touched in deltas, as the end of the text is not known yet.
    /// </summary>
    public static string ApplyDelta(string delta, EnglishRefineContext ctx)
    {
        if (string.IsNullOrEmpty(delta))
            return delta;

        var prefix = ctx.PreviousChar is { } prev ? prev.ToString() : "";
        var result = ApplyWordFixes(prefix + delta, ctx.Style).Substring(prefix.Length);
        if (result.Length > 0)
            ctx.PreviousChar = result[result.Length - 1];
        return result;
    }

    private static string ApplyWordFixes(string text, string style)
    {
        text = LowercasePronoun.Replace(text, "I");
        if (style == "raw")
            return text;

        foreach (var (pattern, replacement) in CasualForms)
            text = pattern.Replace(text, replacement);
        return text;
    }

    /// <summary>Quotes around the whole text go; quotes inside it stay.</summary>
    private static string StripWrappingQuotes(string text)
    {
        if (text.Length < 2 || text[0] is not ('"' or '“') || text[text.Length - 1] is not ('"' or '”'))
            return text;

        var inner = text.Substring(1, text.Length - 2);
        return inner.IndexOfAny(['"', '“', '”']) >= 0 ? text : inner.Trim();
    }
}

/// <summary>State of one English refine stream: its style and the last character already emitted.</summary>
internal sealed class EnglishRefineContext
{
    public EnglishRefineContext(string? style)
    {
        Style = RefinePrompts.NormalizeStyle(style);
    }

    public string Style { get; }

    public char? PreviousChar { get; set; }
}
