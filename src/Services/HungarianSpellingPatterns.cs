using System.Text.RegularExpressions;

namespace SELVILOR.App.Services;

/// <summary>
/// Deterministic Hungarian spelling fixes for dictated or refined text. Every pattern looks only
/// inside the text it is given, so a streamed fragment never gets a fix that needs the next one:
/// <list type="number">
///   <item>frequent misspellings and words run together (mindíg → mindig, mégegyszer → még egyszer);</item>
///   <item>e-mail with its hyphen (emailt → e-mailt);</item>
///   <item>the period of stb., kb. and pl. when the next character is there to show it is missing;</item>
///   <item>the comma Hungarian spelling puts before hogy, mert and hanem, unless a joining word
///         (és, vagy, de, mint, ...) stands right before;</item>
///   <item>in the polished styles (business, friendly), the en dash between spaced words ("a - b" → "a – b");</item>
///   <item>when asked, the Hunspell geminate pass (<see cref="HungarianGeminateCorrector"/>) last.</item>
/// </list>
/// </summary>
internal static class HungarianSpellingPatterns
{
    private const string BeforeWord = @"(?<![\p{L}\p{N}])";
    private const string AfterWord = @"(?![\p{L}\p{N}])";

    /// <summary>Misspelling → correct form, matched as whole words in any case.</summary>
    private static readonly Dictionary<string, string> WordFixes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["mindíg"] = "mindig",
        ["muszály"] = "muszáj",
        ["lessz"] = "lesz",
        ["utánna"] = "utána",
        ["egyátalán"] = "egyáltalán",
        ["kiváncsi"] = "kíváncsi",
        ["hüje"] = "hülye",
        ["ujra"] = "újra",
        ["többszőr"] = "többször",
        ["mégegyszer"] = "még egyszer",
        ["egyszercsak"] = "egyszer csak",
        ["nemtudom"] = "nem tudom",
        ["jólvan"] = "jól van",
    };

    private static readonly Regex WordFixPattern = new(
        BeforeWord + "(?:" + string.Join("|", WordFixes.Keys.Select(Regex.Escape)) + ")" + AfterWord,
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>"email" at the start of a word, suffixes allowed: "emailben" → "e-mailben".</summary>
    private static readonly Regex EmailPattern = new(
        @"(?<![\p{L}\p{N}-])([Ee])mail",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex AbbreviationPattern = new(
        BeforeWord + @"(stb|kb|pl)(?=[\s,;:!?)])",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex ConjunctionPattern = new(
        @"(?<prev>\p{L}+)[ \t]+(?<conj>hogy|mert|hanem)" + AfterWord,
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>Words after which the conjunction takes no comma ("és hogy", "csak mert", "mint hogy").</summary>
    private static readonly HashSet<string> NoCommaAfter = new(StringComparer.OrdinalIgnoreCase)
    {
        "és", "s", "meg", "vagy", "avagy", "de", "sőt", "illetve", "mint", "csak", "hát", "ha", "hogy",
    };

    private static readonly Regex SpacedHyphen = new(@"(?<=\S) - (?=\S)", RegexOptions.Compiled);

    public static string ApplyPostProcess(string text, string? style, bool enableGeminate)
    {
        if (string.IsNullOrWhiteSpace(text))
            return text;

        text = WordFixPattern.Replace(text, m => MatchCase(m.Value, WordFixes[m.Value]));
        text = EmailPattern.Replace(text, "$1-mail");
        text = AbbreviationPattern.Replace(text, "$1.");
        text = ConjunctionPattern.Replace(text, m => NoCommaAfter.Contains(m.Groups["prev"].Value)
            ? m.Value
            : m.Groups["prev"].Value + ", " + m.Groups["conj"].Value);

        if (RefinePrompts.NormalizeStyle(style) != "raw")
            text = SpacedHyphen.Replace(text, " – ");

        return enableGeminate ? HungarianGeminateCorrector.Apply(text) : text;
    }

    /// <summary>An all-caps word stays all caps, a capitalised one keeps its capital.</summary>
    private static string MatchCase(string original, string replacement)
    {
        if (original.Length > 1 && original.All(c => !char.IsLetter(c) || char.IsUpper(c)))
            return replacement.ToUpperInvariant();
        return char.IsUpper(original[0])
            ? char.ToUpperInvariant(replacement[0]) + replacement.Substring(1)
            : replacement;
    }
}
