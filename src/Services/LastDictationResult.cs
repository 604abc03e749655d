using System.Text.Json.Serialization;
using SELVILOR.App.Config;
using SELVILOR.App.Localization;

namespace SELVILOR.App.Services;

/// <summary>
/// The text of the last dictation as delivered, with what the result panel shows about it; kept by
/// <see cref="LastDictationResultStore"/>. The panel writes its edits back into <see cref="Text"/>.
/// </summary>
internal sealed class LastDictationResult
{
    public const string BackendNone = "none";

    [JsonPropertyName("text")]
    public string Text { get; set; } = "";

    [JsonPropertyName("profile_id")]
    public string ProfileId { get; set; } = "";

    /// <summary>
    /// The language the text is in, as the personal dictionary filters it: the profile's ASR
    /// language, or "en" for the HU→EN translation, whose output is English.
    /// </summary>
    [JsonPropertyName("asr_language")]
    public string AsrLanguage { get; set; } = "";

    /// <summary>"none" (the transcript as it came), "local" or "cloud" (an AI step made the text).</summary>
    [JsonPropertyName("ai_backend")]
    public string AiBackend { get; set; } = BackendNone;

    [JsonPropertyName("created_at_utc")]
    public DateTimeOffset CreatedAtUtc { get; set; }

    /// <summary>Set when the cloud answer may have been cut short; the panel then warns.</summary>
    [JsonPropertyName("possibly_incomplete")]
    public bool PossiblyIncomplete { get; set; }

    /// <summary>
    /// Without an AI step the backend is "none"; with one it is the override the caller names
    /// (cloud transcription says "cloud"), else the configured AI backend.
    /// </summary>
    public static LastDictationResult Create(
        string text,
        ProfileHotkeyBinding profile,
        AppConfig config,
        bool aiUsed,
        string? aiBackendOverride,
        bool possiblyIncomplete) => new()
    {
        Text = text,
        ProfileId = profile.Id,
        AsrLanguage = DictationProfile.IsTranslate(profile.Id) ? "en" : profile.AsrLanguage,
        AiBackend = !aiUsed ? BackendNone : aiBackendOverride ?? (AiBackendMode.IsLocal(config) ? AiBackendMode.Local : AiBackendMode.Cloud),
        CreatedAtUtc = DateTimeOffset.UtcNow,
        PossiblyIncomplete = possiblyIncomplete,
    };

    /// <summary>Local time · profile name · what made the text, e.g. "2025-03-01 14:05 · Dictation – Hungarian · Whisper".</summary>
    public string FormatMetaLine()
    {
        var backendKey = AiBackend switch
        {
            AiBackendMode.Local => "last_dictation_backend_local",
            AiBackendMode.Cloud => "last_dictation_backend_cloud",
            _ => "last_dictation_backend_none",
        };
        return Lang.T(
            "last_dictation_meta",
            CreatedAtUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm"),
            Lang.ProfileName(ProfileId),
            Lang.T(backendKey));
    }
}
