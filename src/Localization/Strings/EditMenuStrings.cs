/*
 * Registers four edit-menu string keys, each with its Hungarian and English text, through the
 * supplied callback.
 */
namespace SELVILOR.App.Localization.Strings;

internal sealed class EditMenuStrings : ILangSection
{
    public void Register(Action<string, string, string> both)
    {
        both("menu_cut", "Kivágás", "Cut");
        both("menu_copy", "Másolás", "Copy");
        both("menu_paste", "Beillesztés", "Paste");
        both("menu_select_all", "Mindet kijelöl", "Select all");
    }
}
