using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using SELVILOR.App.Config;

namespace SELVILOR.App.Services;

/// <summary>
/// The personal dictionary: the user's replacements, kept in user-dictionary.json under
/// <see cref="AppPaths.UserData"/> and applied last to every dictation. The file is read at each
/// use, so a saved entry applies from the next dictation on.
/// </summary>
/// <remarks>
/// Rules of <see cref="Apply(string, string?)"/>:
/// <list type="bullet">
///   <item>An entry applies to text of its language ("hu", "en"); an "all" entry to any text,
///         also when the language is unknown.</item>
///   <item>"whole_word" matches only where no letter, digit or underscore touches either end
///         ("kar" is not found in "karó"); "substring" matches anywhere.</item>
///   <item>"smart" matches in any case and capitalises the replacement where the match starts with
///         a capital that the entry's From does not have (at a sentence start); "exact" matches
///         only the exact case and writes To as it is.</item>
///   <item>One pass over the text: a replacement is never matched again, and where two entries
///         match at the same place the longer From wins.</item>
/// </list>
/// </remarks>
internal static class UserDictionary
{
    internal const string FileName = "user-dictionary.json";

    private const string BeforeWord = @"(?<![\p{L}\p{N}_])";
    private const string AfterWord = @"(?![\p{L}\p{N}_])";

    private static readonly object FileGate = new();

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        // Keeps accented letters readable in the file.
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public static string FilePath => Path.Combine(AppPaths.UserData, FileName);

    /// <summary>
    /// The saved entries, normalised (trimmed text, known option tokens); entries with an empty
    /// From or To are dropped. A missing or unreadable file gives an empty list.
    /// </summary>
    public static List<UserDictionaryEntry> Load()
    {
        var path = FilePath;
        try
        {
            string json;
            lock (FileGate)
            {
                if (!File.Exists(path))
                    return [];
                json = File.ReadAllText(path);
            }

            var file = JsonSerializer.Deserialize<DictionaryFile>(json, JsonOptions);
            return (file?.Entries ?? [])
                .Where(e => e is not null)
                .Select(Normalize)
                .Where(e => e.From.Length > 0 && e.To.Length > 0)
                .ToList();
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Personal dictionary unreadable - no entries applied: " + ex.Message);
            return [];
        }
    }

    /// <summary>Replaces the saved entries; written beside the file and moved over it.</summary>
    public static void Save(IEnumerable<UserDictionaryEntry> entries)
    {
        var path = FilePath;
        var json = JsonSerializer.Serialize(new DictionaryFile { Entries = entries.Select(Normalize).ToList() }, JsonOptions);
        lock (FileGate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var temp = path + ".tmp";
            File.WriteAllText(temp, json);
            File.Move(temp, path, overwrite: true);
        }
    }

    /// <summary>Applies the saved entries for the text's language ("hu", "en"; anything else only meets "all" entries).</summary>
    public static string Apply(string text, string? language)
        => Apply(text, language, Load());

    public static bool HasApplicableEntries(string? language)
        => Load().Any(e => AppliesTo(e, language));

    internal static string Apply(string text, string? language, IReadOnlyList<UserDictionaryEntry> entries)
    {
        if (string.IsNullOrEmpty(text))
            return text;

        // A stable sort: among entries of the same length the earlier one stays first.
        var active = entries
            .Where(e => !string.IsNullOrEmpty(e.From) && AppliesTo(e, language))
            .OrderByDescending(e => e.From.Length)
            .ToList();
        if (active.Count == 0)
            return text;

        var pattern = string.Join("|", active.Select((e, i) => $"(?<e{i}>{EntryPattern(e)})"));
        return Regex.Replace(text, pattern, m =>
        {
            for (var i = 0; i < active.Count; i++)
            {
                if (m.Groups["e" + i].Success)
                    return Replacement(active[i], m.Value);
            }

            return m.Value;
        }, RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Index of another entry with the same From (in any case) for the same language, or -1;
    /// <paramref name="exceptIndex"/> is the entry being edited.
    /// </summary>
    public static int IndexOfDuplicate(IReadOnlyList<UserDictionaryEntry> entries, UserDictionaryEntry entry, int exceptIndex = -1)
    {
        var from = entry.From.Trim();
        var language = UserDictionaryDefaults.NormalizeLanguage(entry.Language);
        for (var i = 0; i < entries.Count; i++)
        {
            if (i != exceptIndex
                && string.Equals(entries[i].From.Trim(), from, StringComparison.OrdinalIgnoreCase)
                && UserDictionaryDefaults.NormalizeLanguage(entries[i].Language) == language)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Puts an added entry (<paramref name="editIndex"/> -1) at the end, or an edited one in its
    /// place. A duplicate of another entry (see <see cref="IndexOfDuplicate"/>) is overwritten only
    /// when <paramref name="confirmOverwrite"/>, given the existing From, says yes; otherwise the
    /// list stays as it was and the result is false.
    /// </summary>
    public static bool Put(List<UserDictionaryEntry> entries, UserDictionaryEntry entry, int editIndex, Func<string, bool> confirmOverwrite)
    {
        var duplicate = IndexOfDuplicate(entries, entry, editIndex);
        if (duplicate >= 0 && !confirmOverwrite(entries[duplicate].From))
            return false;

        if (editIndex >= 0)
        {
            entries[editIndex] = entry;
            if (duplicate >= 0)
                entries.RemoveAt(duplicate);
        }
        else if (duplicate >= 0)
        {
            entries[duplicate] = entry;
        }
        else
        {
            entries.Add(entry);
        }

        return true;
    }

    private static bool AppliesTo(UserDictionaryEntry entry, string? language)
    {
        var entryLanguage = UserDictionaryDefaults.NormalizeLanguage(entry.Language);
        return entryLanguage == UserDictionaryDefaults.AllLanguages
               || string.Equals(entryLanguage, language?.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    private static string EntryPattern(UserDictionaryEntry entry)
    {
        var core = Regex.Escape(entry.From);
        if (UserDictionaryDefaults.NormalizeCase(entry.Case) == UserDictionaryDefaults.SmartCase)
            core = "(?i:" + core + ")";
        return UserDictionaryDefaults.NormalizeMatch(entry.Match) == UserDictionaryDefaults.WholeWord
            ? BeforeWord + core + AfterWord
            : core;
    }

    private static string Replacement(UserDictionaryEntry entry, string matched)
    {
        var to = entry.To;
        if (UserDictionaryDefaults.NormalizeCase(entry.Case) == UserDictionaryDefaults.ExactCase)
            return to;
        // "kávé" → "tea" at a sentence start: "Kávé" gives "Tea".
        return to.Length > 0 && char.IsUpper(matched[0]) && !char.IsUpper(entry.From[0]) && char.IsLower(to[0])
            ? char.ToUpperInvariant(to[0]) + to.Substring(1)
            : to;
    }

    private static UserDictionaryEntry Normalize(UserDictionaryEntry entry) => new()
    {
        From = entry.From?.Trim() ?? "",
        To = entry.To?.Trim() ?? "",
        Match = UserDictionaryDefaults.NormalizeMatch(entry.Match),
        Case = UserDictionaryDefaults.NormalizeCase(entry.Case),
        Language = UserDictionaryDefaults.NormalizeLanguage(entry.Language),
    };

    private sealed class DictionaryFile
    {
        [JsonPropertyName("entries")]
        public List<UserDictionaryEntry>? Entries { get; set; }
    }
}
