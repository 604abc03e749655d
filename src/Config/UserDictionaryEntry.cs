using System.Text.Json.Serialization;

namespace SELVILOR.App.Config;

/// <summary>
/// One personal replacement: every occurrence of <see cref="From"/> in dictated text becomes
/// <see cref="To"/>. Match, Case and Language hold the tokens of <see cref="UserDictionaryDefaults"/>.
/// </summary>
public sealed class UserDictionaryEntry
{
    [JsonPropertyName("from")]
    public string From { get; set; } = "";

    [JsonPropertyName("to")]
    public string To { get; set; } = "";

    /// <summary>"whole_word" or "substring".</summary>
    [JsonPropertyName("match")]
    public string Match { get; set; } = UserDictionaryDefaults.WholeWord;

    /// <summary>"smart" (case-insensitive) or "exact" (case-sensitive).</summary>
    [JsonPropertyName("case")]
    public string Case { get; set; } = UserDictionaryDefaults.SmartCase;

    /// <summary>"all", "hu" or "en": the language of the text the entry applies to.</summary>
    [JsonPropertyName("language")]
    public string Language { get; set; } = UserDictionaryDefaults.AllLanguages;
}
