using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using WeCantSpell.Hunspell;

namespace SELVILOR.App.Services;

/// <summary>
/// Final literacy pass: corrects misspelled Hungarian words produced when doubled ("geminata")
/// consonants / doubled digraph consonants were dropped in speech and thus in AI output.
///
/// Algorithm:
/// <list type="number">
///   <item>Load the hu_HU Hunspell dictionary from content/hunspell/.</item>
///   <item>Operate ONLY on alphabetic word tokens.</item>
///   <item>If the token is valid per Hunspell → leave as-is.</item>
///   <item>Otherwise generate a candidate set by toggling one doubling of a doublable consonant
///         or one digraph doubling, and accept only candidates Hunspell recognises.</item>
///   <item>Among accepted candidates prefer one that adds a doubling, then the ordinal-first one.</item>
///   <item>If the per-call time budget runs out, the text is returned unchanged.</item>
///   <item>If the Hunspell dictionary fails to load, leave the text unchanged.</item>
/// </list>
///
/// CAPITALIZED TOKENS: tokens starting with an uppercase letter are assumed to be proper nouns or German
/// text and are left untouched UNLESS they occur at a sentence start, where they are still eligible for repair.
/// </summary>
internal static class HungarianGeminateCorrector
{
    // ------------------------------------------------------------------ public surface

    internal static bool IsLoaded => LazyWordList.Value != null;

    /// <summary>
    /// Returns false when the dictionary failed to load.
    /// </summary>
    internal static bool Check(string word) => LazyWordList.Value is { } wl && wl.Check(word);

    // ------------------------------------------------------------------ main entry point

    /// <summary>
    /// Token-by-token repair of misspelled Hungarian words caused by dropped double consonants.
    /// Returns the text unchanged if the dictionary is unavailable.
    /// </summary>
    internal static string Apply(string text)
    {
        // Null, empty and whitespace-only text are returned as they are.
        if (string.IsNullOrWhiteSpace(text))
            return text;

        var wordList = LazyWordList.Value;
        if (wordList is null)
            return text; // graceful fallback: leave the AI output untouched

        try
        {
            var sw = Stopwatch.StartNew();
            bool timedOut = false;

            // Once the budget is exceeded, every later token is passed through unchanged and the
            // whole result is discarded, so output never mixes corrected and uncorrected parts.
            string result = WordRun.Replace(text, match =>
            {
                if (timedOut || sw.Elapsed > PerCallBudget)
                {
                    timedOut = true;
                    return match.Value;
                }

                return CorrectToken(text, match, wordList);
            });

            // Partial corrections are dropped on timeout: for example, if 750 ms elapse halfway
            // through, the original text is returned.
            return timedOut ? text : result;
        }
        catch (Exception ex)
        {
            // Any failure falls back to the original text, so this pass never blocks output.
            AppLogger.Warn($"Geminátor: skipped (unexpected error) — {ex.Message}");
            return text;
        }
    }

    // ------------------------------------------------------------------ single-token correction

    private static string CorrectToken(string text, Match match, WordList wordList)
    {
        string token = match.Value;
        int start = match.Index;
        int end = start + match.Length; // exclusive

        // -------- Exclusion checks (apply first) ----------------------

        if (NonWordBoundary.IsEmbeddedInNonWord(text, start, end))
            return token; // URL/email/file path component — leave intact

        // For example, a three-letter token like "kar" is never changed.
        if (token.Length < MinTokenLength)
            return token; // too short to be a doubled-consonant word

        // Precompute the lowercased form once; used for both candidate generation and spell-check.
        string lower = HuTextInfo.ToLower(token);

        // Trust the original token if Hunspell already recognises it (most words).
        if (wordList.Check(lower) || wordList.Check(token))
            return token; // valid Hungarian word (or German, etc.) — leave it alone

        // Capitalised tokens are proper nouns or German text — leave them, unless they are at a
        // sentence start where the dropped doublable could still be there.
        if (IsUpperFirst(token) && !IsSentenceStart(text, start))
        {
            return token;
        }

        // No accepted candidate means the token is kept as it was.
        string? best = SelectBestCandidate(lower, wordList);
        return best is null
            ? token
            : ApplyCasing(token, best);
    }

    private static string? SelectBestCandidate(string lower, WordList wordList)
    {
        string? best = null;
        bool bestAddedGem = false;
        foreach (string cand in GenerateGeminateNeighbors(lower))
        {
            if (wordList.Check(cand))
            {
                // Length grows only when a letter was inserted, so a longer candidate means a
                // doubling was added.
                bool candAddedGem = cand.Length > lower.Length;
                if (best is null || IsBetter(cand, candAddedGem, best, bestAddedGem))
                {
                    best = cand;
                    bestAddedGem = candAddedGem;
                }
            }
        }

        return best;
    }

    private static bool IsBetter(string candidate, bool candidateAdded, string current, bool currentAdded)
    {
        // A candidate that adds a doubling beats one that removes it; ordinal order breaks ties,
        // which keeps the choice deterministic.
        if (candidateAdded != currentAdded)
            return candidateAdded;
        return string.CompareOrdinal(candidate, current) < 0;
    }

    /// <summary>
    /// Yields spelling-candidate variants of <paramref name="word"/> that differ only in one
    /// doubled consonant or one doubled digraph. Capacity-bounded by
    /// <see cref="MaxCandidatesPerToken"/>.
    /// </summary>
    private static IEnumerable<string> GenerateGeminateNeighbors(string word)
    {
        var results = new List<string>();
        // Seeding with the word itself keeps the unchanged form out of the candidates.
        var seen = new HashSet<string>(StringComparer.Ordinal) { word };

        // 1. Single-letter geminate toggle: double a doublable consonant, or undouble a geminated pair.
        for (int i = 0; i < word.Length && results.Count < MaxCandidatesPerToken; i++)
        {
            char c = word[i];
            if (Array.IndexOf(DoublableConsonants, c) < 0) continue;

            // Double it: ...X... → ...XX...
            if (i + 1 >= word.Length || word[i + 1] != c)
            {
                // For example, "hal" at i=2 gives "hall".
                AddCandidate(word[..(i + 1)] + c + word[(i + 1)..], seen, results);
            }

            // Undouble it: ...XX... → ...X (only if actually geminated)
            if (i + 1 < word.Length && word[i + 1] == c)
            {
                // For example, "hall" at i=2 gives "hal"; at i=3 the next-char check skips a
                // second removal.
                AddCandidate(word[..i] + word[(i + 1)..], seen, results);
            }
        }

        // 2. Digraph variants: insert or remove the doubled partner of the digraph.
        //    "gy" -> "ggy", "ty" -> "tty", etc., and the reverse.
        foreach (var (digraph, doubled) in Digraphs)
        {
            // Advancing by one finds overlapping matches, which lets every occurrence produce its
            // own candidate.
            int idx = 0;
            while ((idx = word.IndexOf(digraph, idx, StringComparison.Ordinal)) >= 0)
            {
                // digraph -> doubled (e.g. "gy" -> "ggy")
                if (idx <= 0 || word[idx - 1] != doubled[0])
                {
                    // This is skipped when the digraph is already preceded by its doubled letter,
                    // which stops "ggy" from becoming "gggy".
                    AddCandidate(word[..idx] + doubled + word[(idx + digraph.Length)..], seen, results);
                }
                idx++;
            }

            idx = 0;
            // Digraph candidates are still passed through AddCandidate after the single-letter
            // loop filled results, so the 64 cap covers both steps.
            while ((idx = word.IndexOf(doubled, idx, StringComparison.Ordinal)) >= 0)
            {
                // doubled -> digraph (e.g. "ggy" -> "gy")
                AddCandidate(word[..idx] + digraph + word[(idx + doubled.Length)..], seen, results);
                idx++;
            }
        }

        return results;
    }

    // ------------------------------------------------------------------ helpers

    private static bool IsUpperFirst(string token) => token.Length > 0 && char.IsUpper(token[0]);

    /// <summary>
    /// Returns true when <paramref name="start"/> is at a "sentence start": the nearest preceding
    /// character is a sentence terminator, or there is none. Skips whitespace plus quotes and
    /// opening brackets such as <c>(</c>, <c>[</c>, <c>«</c>, <c>&quot;</c>, <c>&apos;</c> so a token
    /// inside parentheses or after an opening quote still counts as a sentence start.
    /// </summary>
    private static bool IsSentenceStart(string text, int start)
    {
        for (int i = start - 1; i >= 0; i--)
        {
            char c = text[i];
            if (char.IsWhiteSpace(c)) continue;
            // Skip quotes / brackets that legitimately precede the first word of a sentence.
            if (c is '"' or '\'' or '(' or '[' or '«' or '»' or '’' or '“' or '”') continue;
            // A colon and a semicolon also count as sentence ends here.
            return c is '.' or '?' or '!' or '…' or ':' or ';';
        }
        // No preceding non-skipped character means the token opens the text.
        return true; // start of text
    }

    private static string ApplyCasing(string original, string candidate)
    {
        // All-caps tokens stay all caps, and capitalized tokens keep only the first letter upper;
        // candidates are produced in lowercase.
        if (IsAllUpper(original))
            return HuTextInfo.ToUpper(candidate);
        if (IsUpperFirst(original))
            return HuTextInfo.ToUpper(candidate[..1]) + candidate[1..];
        return candidate;
    }

    private static bool IsAllUpper(string token)
    {
        bool any = false;
        foreach (char c in token)
        {
            if (char.IsLetter(c))
            {
                any = true;
                if (!char.IsUpper(c))
                    return false;
            }
        }
        // Tokens without letters count as not all-uppercase.
        return any;
    }

    // ------------------------------------------------------------------ dictionary loading

    // Lazy Hunspell dictionary load (one-time).
    private static WordList? LoadWordList()
    {
        try
        {
            // A load failure returns null, and the Lazy caches that null, so the corrector stays
            // disabled for the rest of the process.
            var (dicFile, affFile) = ResolveDictionaryPaths();
            if (dicFile is null || affFile is null)
            {
                AppLogger.Warn("Geminátor: hu_HU Hunspell dictionary not found (content/hunspell) — corrector disabled");
                return null;
            }

            var swLoad = Stopwatch.StartNew();
            var wl = WordList.CreateFromFiles(dicFile, affFile);
            swLoad.Stop();
            AppLogger.Info($"Geminátor: hu_HU Hunspell dictionary loaded in {swLoad.ElapsedMilliseconds} ms");
            return wl;
        }
        catch (Exception ex)
        {
            AppLogger.Error($"Geminátor: failed to load hu_HU Hunspell dictionary — {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Resolves <c>content/hunspell/hu_HU.{dic,aff}</c> under the install root, then the data root.
    /// Returns <c>(null, null)</c> if neither can be located.
    /// </summary>
    private static (string? dic, string? aff) ResolveDictionaryPaths()
    {
        // The first root with both files wins; a lone .dic or .aff is ignored.
        foreach (var root in CandidateContentRoots())
        {
            string dic = Path.Combine(root, "content", "hunspell", "hu_HU.dic");
            string aff = Path.Combine(root, "content", "hunspell", "hu_HU.aff");
            if (File.Exists(dic) && File.Exists(aff))
                return (dic, aff);
        }

        return (null, null);
    }

    private static IEnumerable<string> CandidateContentRoots()
    {
        // Order matters: prefer the install root, then the data root.
        yield return AppPaths.InstallRoot;
        yield return AppPaths.DataRoot;
    }

    // ------------------------------------------------------------------ constants & regex

    /// <summary>Tokens shorter than this cannot be a doubled-consonant word; skip.</summary>
    private const int MinTokenLength = 4;

    /// <summary>Hard cap on candidate count per token (perf guard).</summary>
    private const int MaxCandidatesPerToken = 64;

    /// <summary>
    /// Hard cap on total per-call wall-clock time (perf guard).
    /// </summary>
    private static readonly TimeSpan PerCallBudget = TimeSpan.FromMilliseconds(750);

    /// <summary>
    /// Hungarian culture rules are used for case changes so accented letters map correctly.
    /// </summary>
    private static readonly System.Globalization.TextInfo HuTextInfo =
        System.Globalization.CultureInfo.GetCultureInfo("hu-HU").TextInfo;

    /// <summary>
    /// Hungarian word tokens: letters only (accented letters included). We deliberately exclude digits
    /// and combining marks because hu_HU works on alphabetic forms.
    /// </summary>
    private static readonly Regex WordRun = new(
        @"[A-Za-zÁÉÍÓÖŐÚÜŰáéíóöőúüű]+",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Single consonant letters whose doubling is toggled. Multi-letter consonants are handled
    /// as digraph pairs in <see cref="Digraphs"/>.
    /// </summary>
    private static readonly char[] DoublableConsonants =
        ['b', 'c', 'd', 'f', 'g', 'h', 'j', 'k', 'l', 'm', 'n', 'p', 'r', 's', 't', 'v', 'z'];

    /// <summary>
    /// Digraph ↔ doubled-digraph pairs.
    /// </summary>
    private static readonly (string digraph, string doubled)[] Digraphs =
    [
        ("dzs", "ddzs"), // d+dzs
        ("dz",  "ddz"),  // d+dz
        ("sz",  "ssz"),  // s+sz
        ("gy",  "ggy"),  // g+gy
        ("ty",  "tty"),  // t+ty
        ("ly",  "lly"),  // l+ly
        ("ny",  "nny"),  // n+ny
        ("cs",  "ccs"),  // c+cs
        ("zs",  "zzs"),  // z+zs (secondary)
    ];

    /// <summary>
    /// hu_HU dictionary loaded lazily once per process.
    /// </summary>
    private static readonly Lazy<WordList?> LazyWordList = new(LoadWordList, LazyThreadSafetyMode.ExecutionAndPublication);

    private static void AddCandidate(string candidate, HashSet<string> seen, List<string> results)
    {
        // Once 64 candidates are collected, later variants are silently dropped.
        if (results.Count >= MaxCandidatesPerToken) return;
        // Candidates shorter than three characters are not considered.
        if (candidate.Length < 3) return;
        // Duplicates coming from different toggles are added only once.
        if (!seen.Add(candidate)) return;
        results.Add(candidate);
    }

}
