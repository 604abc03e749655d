/*
 * Checks the static Lang table: sections found by reflection, lookup per language with the key
 * itself as the fallback, rejection of keys defined twice, case-sensitive keys, and the Changed
 * event on Set. Lang holds global state, so the last test restores it.
 */
using SELVILOR.App.Localization;

namespace SELVILOR.App.Tests;

public class LangTests
{
    /// <summary>
    /// An in-test section that hands each (key, Hungarian, English) row to the registration
    /// callback.
    /// </summary>
    private sealed class Section(params (string Key, string Hu, string En)[] rows) : ILangSection
    {
        public void Register(Action<string, string, string> both)
        {
            foreach (var (key, hu, en) in rows)
                both(key, hu, en);
        }
    }

    [Fact]
    public void Sections_in_the_assembly_are_discovered_and_looked_up_per_language()
    {
        Assert.Contains(Lang.DiscoverSections(typeof(Lang).Assembly), s => s is SELVILOR.App.Localization.Strings.EditMenuStrings);
        Assert.Equal("Copy", Lang.Get("en", "menu_copy"));
        // "EN-us" is not taken as English here, so the lookup returns the Hungarian text.
        Assert.Equal("Másolás", Lang.Get("EN-us", "menu_copy"));
        // A missing key returns the key itself.
        Assert.Equal("no_such_caption", Lang.Get("en", "no_such_caption"));
    }

    [Fact]
    public void A_key_defined_twice_fails_naming_the_key()
    {
        // Two sections registering the same key make BuildStrings throw, and the message quotes
        // that key.
        var ex = Assert.Throws<InvalidOperationException>(() => Lang.BuildStrings(new ILangSection[]
        {
            new Section(("test_key", "a", "b")),
            new Section(("test_key", "c", "d")),
        }));
        Assert.Contains("\"test_key\"", ex.Message);

        // A section that repeats a row Lang.cs holds itself fails the same way.
        Assert.Throws<InvalidOperationException>(() => Lang.BuildStrings(new ILangSection[] { new Section(("tray_exit", "x", "y")) }));
    }

    [Fact]
    public void Keys_differing_only_in_case_are_different_keys()
    {
        // The table is keyed by (language, key) tuples with case kept, so both rows coexist.
        var table = Lang.BuildStrings(new ILangSection[] { new Section(("Case_Key", "A", "B"), ("case_key", "a", "b")) });
        Assert.Equal("B", table[("en", "Case_Key")]);
        Assert.Equal("a", table[("hu", "case_key")]);
    }

    [Fact]
    public void Set_raises_Changed_only_when_the_normalised_language_changes()
    {
        var raised = 0;
        void OnChanged() => raised++;
        Lang.Changed += OnChanged;
        try
        {
            // Starting from hu, Set("hu") and Set("en") change nothing, "EN" switches to en, and
            // the unsupported "de" falls back to hu, which makes two events.
            Lang.Set("hu");
            Lang.Set("EN");
            Assert.Equal("en", Lang.Current);
            Lang.Set("en");
            Lang.Set("de");
            Assert.Equal("hu", Lang.Current);
            Assert.Equal(2, raised);
        }
        finally
        {
            // The handler is removed and hu restored, because Lang is static and shared with other
            // tests.
            Lang.Changed -= OnChanged;
            Lang.Set("hu");
        }
    }
}
