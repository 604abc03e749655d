/*
 * Filters speech-to-text segments before their text is used, making two passes over the same list.
 * The first pass looks for foreign-looking letters (only for "hu" or "en") or a repetition loop in
 * any segment, and one hit returns GateResult.Unclear for the whole transcript. The second pass
 * drops single segments whose audio window is near silent, or that are known noise phrases or
 * repeats of the last kept segment with weak audio or confidence. The surviving texts are joined
 * with spaces into GateResult.Kept.
 */
using System.Text.RegularExpressions;

namespace SELVILOR.App.Services;

/// <summary>
/// Transcript gate for known noise artefacts.
/// Any segment with foreign script or a repetition loop rejects the whole
/// transcript as UNCLEAR; otherwise silent or suspicious segments are dropped.
/// </summary>
internal static class HallucinationGate
{
    /// <summary>
    /// A segment whose window peak is below 0.06 is dropped as silence, whatever its text or
    /// confidence.
    /// </summary>
    private const float SilenceDropPeak = 0.06f;
    /// <summary>
    /// These two thresholds apply only to segments already flagged as known noise: such a segment
    /// is dropped if its peak is under 0.10 or its confidence is under 0.55, so a known phrase at
    /// peak 0.08 and confidence 0.9 is still dropped.
    /// </summary>
    private const float SuspectPeakThreshold = 0.10f;
    private const float SuspectLowConfidence = 0.55f;
    /// <summary>
    /// Back-to-back identical segments count as a loop only up to 48 normalized characters; longer
    /// exact repeats are kept.
    /// </summary>
    private const int LoopMaxChars = 48;

    /// <summary>
    /// In a segment, the first accented Latin letter that the language does not tolerate is
    /// forgiven, and the second marks the segment as foreign.
    /// </summary>
    private const int ForeignLatinDropCount = 2;
    /// <summary>
    /// These fillers may repeat four or more times in a row without counting as a single-word loop.
    /// </summary>
    private static readonly HashSet<string> SingleWordLoopWhitelist = new(StringComparer.OrdinalIgnoreCase)
    {
        "bla", "na", "la", "nagyon"
    };

    private const int LoopMinRepeats = 3; // n-gram must appear ≥3×
    private const int LoopMinNgram = 2;
    private const int LoopMaxNgram = 5;
    private const double LoopMinCoverage = 0.5;

    private const int SingleWordLoopMinRepeats = 4;

    /// <summary>
    /// Letters in this set are never tolerated, even if a language's accepted set also lists them.
    /// </summary>
    private const string HardForeignLatinLower = "þðßøæåłđħŋ";
    private const string HungarianAccentedLower = "áéíóöőúüű";
    private const string EnglishToleratedLower = "àáâäãèéêëíîïñòóôöõùúûüç";

    public static GateResult FilterSegments(IReadOnlyList<WhisperSegment> segments,
        string wavPath, string lang)
    {
        // Foreign-script detection runs only for these two codes; for any other language the loop
        // checks still run.
        bool hungarianLang = string.Equals(lang, "hu", StringComparison.OrdinalIgnoreCase);
        bool englishLang = string.Equals(lang, "en", StringComparison.OrdinalIgnoreCase);

        // Pre-check: ha BÁRMELY szegmens tartalmaz loop-n gramot
        // VAGY idegen latin-script írást, az egész átirat garbage → UNCLEAR.
        foreach (var seg in segments)
        {
            if (string.IsNullOrWhiteSpace(seg.Text)) continue;
            // If a check throws for one segment, the error is logged and that segment passes; the
            // loop goes on to the next segment.
            try
            {
                bool foreign = (hungarianLang || englishLang)
                    && ContainsForeignScript(seg.Text, hungarianLang);
                bool multiLoop = HasDominantMultiWordLoop(seg.Text);
                bool singleLoop = HasSingleWordLoop(seg.Text);
                if (foreign || multiLoop || singleLoop)
                {
                    // When several checks hit, the logged label prefers foreign script, then
                    // multi-word loop.
                    string why = foreign ? "foreign-script"
                        : multiLoop ? "multi-word-loop"
                        : "single-word-loop";
                    AppLogger.Warn($"Hallucination gate REJECTED whole transcript ({why}): \"{TrimForLog(seg.Text)}\"");
                    return GateResult.Unclear;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warn("Hallucination gate garbage pre-check error (transcript kept): " + ex.Message);
            }
        }

        var kept = new List<string>(segments.Count);
        var stats = new List<string>(segments.Count);
        var dropCounts = new Dictionary<string, int>(StringComparer.Ordinal);
        // Holds only the normalized text of the last kept segment, so a repeat is compared against
        // what actually survived rather than against a dropped segment.
        string? prevNormalized = null;

        foreach (var seg in segments)
        {
            if (string.IsNullOrWhiteSpace(seg.Text)) continue;

            string normalized = Normalize(seg.Text);
            // Example: "Thank you." followed by " thank  you. " both normalize to "thank you.", so
            // the second one is flagged as a loop.
            bool loopRepeat = prevNormalized is not null
                              && normalized == prevNormalized
                              && normalized.Length <= LoopMaxChars;
            bool knownNoise = TranscriptHallucinationFilter.IsKnownHallucinationPhrase(seg.Text)
                              || loopRepeat;

            // Only the peak of the measured window is used; the second tuple value is ignored.
            var (peak, _) = AudioWavAnalyzer.MeasureWindow(wavPath, seg.FromMs, seg.ToMs);
            bool amplitudeSilence = peak < SilenceDropPeak;

            bool suspicious = knownNoise && (peak < SuspectPeakThreshold
                                             || seg.AvgConfidence < SuspectLowConfidence);

            stats.Add($"[{seg.FromMs}-{seg.ToMs} p={peak:F3} c={seg.AvgConfidence:F2}{(knownNoise ? " S" : "")}]");

            if (amplitudeSilence || suspicious)
            {
                // When a segment is both silent and suspicious, it is counted and logged as
                // silence.
                string reason = amplitudeSilence ? "silence" : "phrase/loop";
                dropCounts[reason] = dropCounts.GetValueOrDefault(reason) + 1;
                AppLogger.Warn($"Hallucination gate dropped ({reason}, peak={peak:F3} conf={seg.AvgConfidence:F2} loop={loopRepeat}): \"{TrimForLog(seg.Text)}\"");
                continue;
            }

            kept.Add(seg.Text);
            prevNormalized = normalized;
        }

        // The summary is logged only if at least one non-blank segment reached this pass.
        if (stats.Count > 0)
        {
            string dims = dropCounts.Count > 0
                ? " dropped[" + string.Join(",", dropCounts.Select(
                    kv => $"{kv.Key}={kv.Value}")) + "]"
                : "";
            AppLogger.Info($"Hallucination gate: {segments.Count} seg → kept {kept.Count}{dims} {string.Join(" ", stats)}");
        }

        // If every segment was dropped or blank, the result still goes through Kept, with an empty
        // string.
        return GateResult.Kept(string.Join(" ", kept).Trim());
    }

    // Idegen írás detektor. ASCII betűk rendben vannak; nem-latin
    // betű azonnal idegen; a nyelvre nem jellemző ékezetes latin betűkből
    // kettő már idegennek számít.
    internal static bool ContainsForeignScript(string text, bool hungarian)
    {
        if (string.IsNullOrEmpty(text)) return false;

        int toleranceUsed = 0;
        foreach (char raw in text)
        {
            if (!char.IsLetter(raw)) continue;
            if ((raw >= 'a' && raw <= 'z') || (raw >= 'A' && raw <= 'Z')) continue;
            // Any letter outside the Latin ranges, such as Greek or Cyrillic, returns true at
            // once, with no tolerance.
            if (!IsLatinScriptLetter(raw))
                return true; // nem-latin script (görög, kirill, arab, japán...)

            var lower = char.ToLowerInvariant(raw);

            // Example with hungarian set: "straße" has ß from the hard list, which uses the one
            // allowance; a later ø reaches two and returns true. With English, the ï in "naïve" is
            // tolerated and costs nothing.
            bool toleratedForLang = HardForeignLatinLower.IndexOf(lower) < 0
                && (hungarian
                    ? HungarianAccentedLower.IndexOf(lower) >= 0
                    : EnglishToleratedLower.IndexOf(lower) >= 0);

            if (!toleratedForLang && ++toleranceUsed >= ForeignLatinDropCount)
                return true;
        }
        return false;
    }

    // Non-terminating greedy-decode n-gram loop.
    // True only when the SAME 2–5 word phrase repeats ≥3× AND ≥LoopMinCoverage of
    // transcript words sit inside those repeats (loop dominance), so a
    // legit "no no no no" soft-repeat does not qualify.
    internal static bool HasDominantMultiWordLoop(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;

        var words = Regex.Matches(text.ToLowerInvariant(), @"[\p{L}\p{N}]+")
            .Select(m => m.Value).ToList();
        int total = words.Count;
        // Segments with fewer than six words never count as a multi-word loop.
        if (total < 6) return false;

        for (int n = LoopMinNgram; n <= LoopMaxNgram; n++)
        {
            // Since larger n needs even more words, the scan stops here; for example, 8 words stop
            // at n=3 because 9 > 8.
            if (total < n * LoopMinRepeats) break;

            var buckets = new Dictionary<string, List<int>>(StringComparer.Ordinal);
            for (int i = 0; i + n <= total; i++)
            {
                // Every start offset is bucketed, so overlapping occurrences are counted too.
                var gram = string.Join(' ', words.GetRange(i, n));
                if (!buckets.TryGetValue(gram, out var positions))
                    buckets[gram] = positions = new List<int>();
                positions.Add(i);
            }

            foreach (var (gram, positions) in buckets)
            {
                if (positions.Count < LoopMinRepeats) continue;
                // Grams made of one repeated word, such as "no no", are skipped here and left to
                // the single-word check.
                if (words.GetRange(positions[0], n).Distinct(StringComparer.Ordinal).Count() < 2) continue;

                var covered = new HashSet<int>();
                foreach (int start in positions)
                    for (int k = start; k < start + n; k++)
                        covered.Add(k);

                // Example: "a b a b a b c d" has "a b" at positions 0, 2 and 4, which cover words
                // 0–5, and 6 ≥ 8 × 0.5 gives true.
                if (covered.Count >= total * LoopMinCoverage) return true;
            }
        }
        return false;
    }

    // Single-word immediate-repeat loop (≥4), whitelisted fillers excepted.
    internal static bool HasSingleWordLoop(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;

        var words = Regex.Matches(text.ToLowerInvariant(), @"[\p{L}\p{N}]+")
            .Select(m => m.Value).ToList();
        if (words.Count < SingleWordLoopMinRepeats) return false;

        // run is the length of the current streak of identical adjacent words.
        int run = 1;
        for (int i = 1; i < words.Count; i++)
        {
            if (string.Equals(words[i], words[i - 1], StringComparison.Ordinal))
            {
                run++;
                // Example: "yes yes yes yes" reaches run 4 and returns true, while four "bla" in a
                // row are whitelisted and pass.
                if (run >= SingleWordLoopMinRepeats
                    && !SingleWordLoopWhitelist.Contains(words[i]))
                    return true;
            }
            else
            {
                run = 1;
            }
        }
        return false;
    }

    // Latin alphabet, Latin-1/Extended-A/B, IPA extensions, Extended Additional,
    // Extended-C and Extended-D.
    private static bool IsLatinScriptLetter(char c)
        => (c >= 'A' && c <= 'Z')
        || (c >= 'a' && c <= 'z')
        || (c >= 0x00C0 && c <= 0x024F)
        || (c >= 0x0250 && c <= 0x02AF)
        || (c >= 0x1E00 && c <= 0x1EFF)
        || (c >= 0x2C60 && c <= 0x2C7F)
        || (c >= 0xA720 && c <= 0xA7FF);

    private static string Normalize(string text)
        => Regex.Replace(text.Trim().ToLowerInvariant(), @"\s+", " ");

    private static string TrimForLog(string text)
    {
        string t = text.ReplaceLineEndings(" ").Trim();
        // Log excerpts keep at most 80 characters and end with an ellipsis when cut.
        return t.Length <= 80 ? t : t[..80] + "…";
    }
}
