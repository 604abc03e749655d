namespace SELVILOR.App.Config;

/// <summary>
/// The stored tokens of a dictionary entry's options. Each Normalize maps a missing or unknown value
/// (trimmed, any case) to the default: whole word, smart case, all languages.
/// </summary>
public static class UserDictionaryDefaults
{
    public const string WholeWord = "whole_word";
    public const string Substring = "substring";
    public const string SmartCase = "smart";
    public const string ExactCase = "exact";
    public const string AllLanguages = "all";

    public static string NormalizeMatch(string? match)
        => Token(match) == Substring ? Substring : WholeWord;

    public static string NormalizeCase(string? caseMode)
        => Token(caseMode) == ExactCase ? ExactCase : SmartCase;

    public static string NormalizeLanguage(string? language)
        => Token(language) switch
        {
            "hu" => "hu",
            "en" => "en",
            _ => AllLanguages,
        };

    private static string? Token(string? value) => value?.Trim().ToLowerInvariant();
}
