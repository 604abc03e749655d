/*
 * Tests the personal dictionary, its entry form, the transcript selection rule, the last-result
 * store and the Hungarian fixups, each against a per-test data root from TempDataRoot.
 * UserDictionary.Apply uses the entries passed to it, or the saved file when none are given;
 * TryAdd, Put and Save keep that file. TryAdd and Put call a confirm callback when a From already
 * exists for the same language. The entry form is driven by reflection on an STA thread, with a
 * timer closing any warning dialog it opens. Last results are saved to a folder and read back
 * against an explicit clock so that expiry can be tested.
 */
using System.Reflection;
using SELVILOR.App.Config;
using SELVILOR.App.Localization;
using SELVILOR.App.Services;
using SELVILOR.App.UI;

namespace SELVILOR.App.Tests;

/// <summary>
/// The personal dictionary (apply rules, add/edit/delete, the entry form's refusals), the last
/// result store, the dictionary's selection rule and the Hungarian spelling fixups. Each test has
/// its own data root, where the dictionary file lives.
/// </summary>
[Collection("DataRoot")]
public sealed class DictionaryAndLastResultTests : TempDataRoot
{
    /// <summary>
    /// The defaults match what the entry form produces: whole word, smart case, every language.
    /// </summary>
    private static UserDictionaryEntry Entry(string from, string to, string match = "whole_word", string caseMode = "smart", string language = "all")
        => new() { From = from, To = to, Match = match, Case = caseMode, Language = language };

    // ---------------------------------------------------------------- apply rules

    [Fact]
    public void An_entry_applies_to_text_of_its_language_and_an_all_entry_to_any()
    {
        // The third entry has language all, so it applies with hu, en and even an empty language.
        // The other two need their own language.
        var entries = new[] { Entry("kávé", "tea", language: "hu"), Entry("coffee", "tea", language: "en"), Entry("gpt", "GPT") };

        Assert.Equal("tea coffee GPT", UserDictionary.Apply("kávé coffee gpt", "hu", entries));
        Assert.Equal("kávé tea GPT", UserDictionary.Apply("kávé coffee gpt", "en", entries));
        // An empty language matches only the all entry.
        Assert.Equal("kávé coffee GPT", UserDictionary.Apply("kávé coffee gpt", "", entries));
    }

    [Fact]
    public void Whole_word_needs_a_boundary_on_both_sides_and_substring_matches_anywhere()
    {
        // karó is left alone because kar is followed by a letter there, while a comma or full stop
        // counts as a boundary.
        Assert.Equal("kéz, karó, kéz.", UserDictionary.Apply("kar, karó, kar.", "hu", [Entry("kar", "kéz")]));
        // A substring match replaces inside words, so both organize and organizer change.
        Assert.Equal("organise organiser", UserDictionary.Apply("organize organizer", "en", [Entry("ize", "ise", match: "substring")]));
    }

    [Fact]
    public void Smart_case_ignores_case_and_keeps_a_sentence_capital_while_exact_case_matches_only_its_case()
    {
        // Smart case matches KÁVÉ too. The replacement takes a leading capital where the source
        // started with one, so the all-caps source gives Tea, not TEA.
        Assert.Equal("Tea, tea, Tea.", UserDictionary.Apply("Kávé, kávé, KÁVÉ.", "hu", [Entry("kávé", "tea")]));
        // Exact case leaves the lower-case word untouched and changes only Word.
        Assert.Equal("word WORD", UserDictionary.Apply("word Word", "en", [Entry("Word", "WORD", caseMode: "exact")]));
    }

    [Fact]
    public void One_pass_replaces_each_place_once_and_the_longer_from_wins()
    {
        // A single pass: a becomes b, and that new b is not turned into c afterwards.
        Assert.Equal("b c", UserDictionary.Apply("a b", "hu", [Entry("a", "b"), Entry("b", "c")]));
        // Where froms overlap, the longer new york wins at that position; the later standalone
        // york still gets its own entry.
        Assert.Equal("New York City and Yorkshire",
            UserDictionary.Apply("new york and york", "en", [Entry("york", "Yorkshire"), Entry("new york", "New York City")]));
    }

    // ---------------------------------------------------------------- add, edit, delete

    [Fact]
    public void Quick_add_saves_the_entry_and_the_next_apply_uses_it()
    {
        Assert.False(UserDictionary.HasApplicableEntries("hu"));

        // The callback throws, so the test fails if a first-time add asks about a duplicate.
        Assert.True(DictionaryQuickAdd.TryAdd(Entry("szelvilor", "SELVILOR"), _ => throw new InvalidOperationException("no duplicate")));

        // The add writes the dictionary file under UserData right away, and the two-argument Apply
        // below reads it.
        Assert.True(File.Exists(Path.Combine(AppPaths.UserData, UserDictionary.FileName)));
        Assert.True(UserDictionary.HasApplicableEntries("hu"));
        Assert.Equal("A SELVILOR diktál.", UserDictionary.Apply("A szelvilor diktál.", "hu"));
    }

    [Fact]
    public void A_duplicate_from_for_the_same_language_is_overwritten_only_when_confirmed()
    {
        DictionaryQuickAdd.TryAdd(Entry("kávé", "tea", language: "hu"), _ => true);
        string? asked = null;

        // From is compared without regard to case, so Kávé hits the saved kávé, and the callback
        // receives the saved spelling. Declining returns false and keeps the old entry.
        Assert.False(DictionaryQuickAdd.TryAdd(Entry("Kávé", "kakaó", language: "hu"), from => { asked = from; return false; }));
        Assert.Equal("kávé", asked);
        Assert.Equal("tea", Assert.Single(UserDictionary.Load()).To);

        // Confirming replaces the entry instead of adding a second one.
        Assert.True(DictionaryQuickAdd.TryAdd(Entry("Kávé", "kakaó", language: "hu"), _ => true));
        Assert.Equal("kakaó", Assert.Single(UserDictionary.Load()).To);

        // Another language is another entry, added without asking.
        Assert.True(DictionaryQuickAdd.TryAdd(Entry("kávé", "coffee", language: "en"), _ => throw new InvalidOperationException("asked")));
        Assert.Equal(2, UserDictionary.Load().Count);
    }

    [Fact]
    public void Edit_replaces_in_place_and_delete_removes_as_the_dictionary_window_does()
    {
        var entries = new List<UserDictionaryEntry> { Entry("egy", "1"), Entry("kettő", "2"), Entry("három", "3") };

        // Putting an entry at index 1 with the same From as the entry already there is an in-place
        // edit, so no confirmation is asked.
        Assert.True(UserDictionary.Put(entries, Entry("kettő", "II"), 1, _ => throw new InvalidOperationException("asked")));
        Assert.Equal(new[] { "1", "II", "3" }, entries.Select(e => e.To));

        // Editing an entry into a duplicate of another overwrites that other one when confirmed.
        Assert.True(UserDictionary.Put(entries, Entry("egy", "I"), 2, _ => true));
        // The list shrinks from three to two: the old egy entry at index 0 goes, and the edited
        // slot holds I.
        Assert.Equal(new[] { "II", "I" }, entries.Select(e => e.To));

        entries.RemoveAt(0);
        UserDictionary.Save(entries);
        var saved = Assert.Single(UserDictionary.Load());
        // The default match, case and language values survive the save and load.
        Assert.Equal(("egy", "I", "whole_word", "smart", "all"), (saved.From, saved.To, saved.Match, saved.Case, saved.Language));
    }

    [Theory]
    [InlineData("", "tea", "dictionary_error_from_required")]
    [InlineData("kávé", "   ", "dictionary_error_to_required")]
    [InlineData(" kávé", "kávé ", "dictionary_error_same")]
    public void The_entry_form_refuses_an_empty_field_and_the_same_text(string from, string to, string errorKey)
    {
        // Both fields are trimmed before comparing, so " kávé" and "kávé " count as the same text,
        // and a whitespace-only To counts as empty.
        var (entry, warnings) = SubmitEntryForm(from, to);

        Assert.Null(entry);
        Assert.Contains(Lang.T(errorKey), warnings);
    }

    [Fact]
    public void The_entry_form_accepts_a_case_change_and_gives_a_trimmed_entry()
    {
        // Trimming applies, but the same-text check is case-sensitive, so Word to word is
        // accepted.
        var (entry, warnings) = SubmitEntryForm(" Word ", "word");

        Assert.Empty(warnings);
        Assert.NotNull(entry);
        Assert.Equal(("Word", "word", "whole_word", "smart", "all"), (entry!.From, entry.To, entry.Match, entry.Case, entry.Language));
    }

    /// <summary>
    /// Fills a new entry form and presses its OK; a warning box it opens is read and closed by a
    /// timer on the same (STA) thread, as a user would answer it.
    /// </summary>
    private static (UserDictionaryEntry? Entry, List<string> Warnings) SubmitEntryForm(string from, string to)
    {
        UserDictionaryEntry? entry = null;
        var warnings = new List<string>();
        Exception? error = null;
        var thread = new Thread(() =>
        {
            try
            {
                // The form is created with a null owner. Its private text boxes are reached by
                // field name, so renaming them breaks this helper.
                using var form = new PersonalDictionaryEntryForm(null);
                Field<TextBox>(form, "_fromBox").Text = from;
                Field<TextBox>(form, "_toBox").Text = to;
                // A Windows Forms timer ticks on this thread's message loop, which keeps running
                // while the modal warning box is open. Each tick reads the box's labels and closes
                // it so that OnOk can return.
                using var timer = new System.Windows.Forms.Timer { Interval = 50 };
                timer.Tick += (_, _) =>
                {
                    // ToList copies the open forms first, because closing a dialog changes
                    // Application.OpenForms while it is being walked.
                    foreach (var dialog in Application.OpenForms.OfType<DarkDialog>().ToList())
                    {
                        warnings.AddRange(Labels(dialog));
                        dialog.Close();
                    }
                };
                timer.Start();
                // OnOk is private and invoked by reflection; the checks and any warning box happen
                // inside it.
                typeof(PersonalDictionaryEntryForm).GetMethod("OnOk", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(form, null);
                timer.Stop();
                // Entry stays null when the form refused the input.
                entry = form.Entry;
            }
            catch (Exception ex)
            {
                // Exceptions are caught on the STA thread and rethrown on the test thread after
                // Join, so failures show up in the test.
                error = ex;
            }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        if (error is not null)
            throw error;
        return (entry, warnings);
    }

    private static T Field<T>(object owner, string name)
        => (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(owner)!;

    private static IEnumerable<string> Labels(Control parent)
    {
        foreach (Control child in parent.Controls)
        {
            if (child is Label)
                yield return child.Text;
            // Recurses into every child, so labels nested inside panels are found too.
            foreach (var text in Labels(child))
                yield return text;
        }
    }

    // ---------------------------------------------------------------- selection for the dictionary

    [Fact]
    public void A_selection_is_trimmed_of_spaces_and_punctuation_and_refused_when_empty_or_too_long()
    {
        // Curly quotes, the line break and the final full stop are removed, and the whitespace run
        // between the words becomes a single space.
        Assert.Equal("the word", TranscriptSelection.TrimForDictionary(" „the\r\n word.” "));
        Assert.True(TranscriptSelection.IsValidForDictionary("word,"));
        // Spaces and dots alone trim to nothing and are refused; a length of MaxLength + 1 is
        // refused as well.
        Assert.False(TranscriptSelection.IsValidForDictionary(" .. "));
        Assert.False(TranscriptSelection.IsValidForDictionary(new string('a', TranscriptSelection.MaxLength + 1)));
    }

    // ---------------------------------------------------------------- last result

    private static readonly ProfileHotkeyBinding HuProfile = new() { Id = "dictate_hu", AsrLanguage = "hu" };

    [Fact]
    public async Task A_saved_result_loads_back_with_its_details()
    {
        var dir = Path.Combine(_temp, "store");
        // possiblyIncomplete is set to true so that the flag's round trip is checked.
        var saved = LastDictationResult.Create("Szia világ.", HuProfile, new AppConfig(), aiUsed: false, null, possiblyIncomplete: true);

        await LastDictationResultStore.SaveAsync(dir, saved, CancellationToken.None);
        // Reading at the current time keeps the result well inside its lifetime.
        var loaded = LastDictationResultStore.TryLoad(dir, DateTimeOffset.UtcNow);

        Assert.NotNull(loaded);
        Assert.Equal(("Szia világ.", "dictate_hu", "hu", "none", true),
            (loaded!.Text, loaded.ProfileId, loaded.AsrLanguage, loaded.AiBackend, loaded.PossiblyIncomplete));
        Assert.Equal(saved.CreatedAtUtc, loaded.CreatedAtUtc);
        // The meta line combines the creation time in local time to the minute, the profile's
        // display name and the localised backend label.
        Assert.Equal(
            Lang.T("last_dictation_meta", saved.CreatedAtUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm"), Lang.ProfileName("dictate_hu"), Lang.T("last_dictation_backend_none")),
            loaded.FormatMetaLine());
    }

    [Fact]
    public void The_backend_is_the_override_or_the_configured_one_and_a_translation_counts_as_english()
    {
        var config = new AppConfig();
        config.Ai.Backend = "local";
        var translate = new ProfileHotkeyBinding { Id = "translate_hu_en", AsrLanguage = "hu" };

        // A null override falls back to config.Ai.Backend, and a non-null override wins.
        Assert.Equal("local", LastDictationResult.Create("x", HuProfile, config, true, null, false).AiBackend);
        Assert.Equal("cloud", LastDictationResult.Create("x", HuProfile, config, true, "cloud", false).AiBackend);
        // A translate profile records en as its language even though its ASR language is hu.
        Assert.Equal("en", LastDictationResult.Create("x", translate, config, true, null, false).AsrLanguage);
    }

    [Fact]
    public async Task A_result_is_kept_for_24_hours_and_then_deleted()
    {
        var dir = Path.Combine(_temp, "store");
        var result = LastDictationResult.Create("Szöveg", HuProfile, new AppConfig(), false, null, false);
        await LastDictationResultStore.SaveAsync(dir, result, CancellationToken.None);
        var path = Path.Combine(dir, LastDictationResultStore.FileName);

        // Exactly 24 hours after creation the result still loads, so the limit is inclusive.
        Assert.NotNull(LastDictationResultStore.TryLoad(dir, result.CreatedAtUtc + TimeSpan.FromHours(24)));
        Assert.True(File.Exists(path));

        // One second past the limit, TryLoad returns null and deletes the file.
        Assert.Null(LastDictationResultStore.TryLoad(dir, result.CreatedAtUtc + TimeSpan.FromHours(24) + TimeSpan.FromSeconds(1)));
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void An_unreadable_result_file_is_discarded()
    {
        var dir = Path.Combine(_temp, "store");
        Directory.CreateDirectory(dir);
        // Broken JSON is treated like an expired result: TryLoad returns null and the file is
        // removed.
        File.WriteAllText(Path.Combine(dir, LastDictationResultStore.FileName), "{ not json");

        Assert.Null(LastDictationResultStore.TryLoad(dir, DateTimeOffset.UtcNow));
        Assert.False(File.Exists(Path.Combine(dir, LastDictationResultStore.FileName)));
    }

    // ---------------------------------------------------------------- Hungarian fixups

    [Theory]
    [InlineData("Mindíg ezt mondod, ez lessz a vége.", "Mindig ezt mondod, ez lesz a vége.")]
    [InlineData("Mondd el mégegyszer, utánna jöhetsz.", "Mondd el még egyszer, utána jöhetsz.")]
    [InlineData("Küldd el emailben, stb, kb 5 perc.", "Küldd el e-mailben, stb., kb. 5 perc.")]
    [InlineData("Azt mondta hogy jön, és hogy marad.", "Azt mondta, hogy jön, és hogy marad.")]
    [InlineData("Nem piros hanem kék, csak mert szép.", "Nem piros, hanem kék, csak mert szép.")]
    [InlineData("Ezt már mondtam, hogy ahogy akarod.", "Ezt már mondtam, hogy ahogy akarod.")]
    public void Hungarian_spelling_patterns_fix_words_abbreviations_and_commas(string input, string expected)
        => Assert.Equal(expected, HungarianRefineFixups.ApplyText(input, "raw"));

    [Fact]
    public void The_en_dash_comes_in_the_polished_styles_only()
    {
        // Raw style keeps the plain hyphen; business turns a spaced hyphen into an en dash.
        Assert.Equal("Kedd - szerda", HungarianSpellingPatterns.ApplyPostProcess("Kedd - szerda", "raw", false));
        Assert.Equal("Kedd – szerda", HungarianSpellingPatterns.ApplyPostProcess("Kedd - szerda", "business", false));
    }

    [Fact]
    public void The_geminate_pass_restores_a_dropped_double_consonant_with_the_hunspell_dictionary()
    {
        // Runs where the build laid Debian's hu_HU dictionary into content/hunspell/.
        if (!HungarianGeminateCorrector.IsLoaded)
            return;

        // visza lacks a double s. With enableGeminate the Hunspell-backed pass restores vissza,
        // and with it off the text stays as it was.
        Assert.Equal("Holnap vissza jövök.", DictationLanguageFixups.Apply("Holnap visza jövök.", "hu", "raw", enableGeminate: true));
        Assert.Equal("Holnap visza jövök.", DictationLanguageFixups.Apply("Holnap visza jövök.", "hu", "raw", enableGeminate: false));
    }
}
