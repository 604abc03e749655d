using SELVILOR.App.Config;

namespace SELVILOR.App.Services;

/// <summary>Adds one entry straight to the saved personal dictionary (quick-add hotkey, result panel).</summary>
internal static class DictionaryQuickAdd
{
    /// <summary>
    /// Saves the entry. When one with the same From already exists for its language,
    /// <paramref name="confirmOverwrite"/> is asked with the existing From; No leaves the dictionary
    /// as it was and gives false.
    /// </summary>
    public static bool TryAdd(UserDictionaryEntry entry, Func<string, bool> confirmOverwrite)
    {
        var entries = UserDictionary.Load();
        if (!UserDictionary.Put(entries, entry, -1, confirmOverwrite))
            return false;

        UserDictionary.Save(entries);
        AppLogger.Info($"Personal dictionary: entry added ({entries.Count} entries)");
        return true;
    }
}
