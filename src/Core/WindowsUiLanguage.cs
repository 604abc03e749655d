using System.Globalization;
using SELVILOR.App.Localization;

namespace SELVILOR.App.Core;

/// <summary>
/// The operating system's display language, for the screens shown before the user has chosen one.
/// </summary>
internal static class WindowsUiLanguage
{
    /// <summary>"hu" when the display language is Hungarian, otherwise "en".</summary>
    public static string Current => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "hu" ? "hu" : "en";

    /// <summary>The language picker's intro in the display language.</summary>
    public static string LanguagePickerIntro => Current == "hu"
        ? "Válaszd ki, milyen nyelven használod a programot."
        : "Choose the language you want to use the program in.";
}
