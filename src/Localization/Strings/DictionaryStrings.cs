namespace SELVILOR.App.Localization.Strings;

internal sealed class DictionaryStrings : ILangSection
{
    /// <summary>
    /// Captions of the personal dictionary window that Lang.cs does not hold; each entry passes a
    /// key, then the Hungarian label, then the English label.
    /// </summary>
    public void Register(Action<string, string, string> both)
    {
        both("dictionary_save_failed", "Nem sikerült menteni a személyes szótárat.", "Couldn't save the personal dictionary.");
        both("dictionary_discard_confirm", "A módosítások nincsenek mentve. Bezárod mentés nélkül?", "Your changes are not saved. Close without saving?");
    }
}
