using SELVILOR.App.Config;

namespace SELVILOR.App.Services;

/// <summary>
/// The dictation tone from before the interactive coach, which forces the raw tone for its test
/// dictation. AppHost captures it before it suspends privacy and restores it after privacy is back
/// on, so the tone the Privacy preset will hand back on exit is kept too: re-entering privacy
/// snapshots the coach's raw tone, and RestoreTone puts the user's one back into that snapshot.
/// </summary>
internal static class CoachToneSession
{
    /// <param name="PrivacyRestoreStyle">
    /// The tone the active Privacy preset was to restore on exit; null outside privacy.
    /// </param>
    public sealed record Saved(
        string Style,
        bool RefineEnabled,
        string? PrivacyRestoreStyle,
        bool PrivacyRestoreRefineEnabled);

    public static Saved Capture(AppConfig config) => new(
        ConfigNormalizer.NormalizeAiStyle(config.Ai.Style),
        config.Ai.RefineEnabled,
        config.Output.PrivacyRestore?.AiStyle,
        config.Output.PrivacyRestore?.RefineEnabled ?? false);

    public static void RestoreTone(AppConfig config, Saved saved)
    {
        RefinePrompts.ApplyDictationTone(config, saved.Style);
        // ApplyDictationTone turns refine on for any tone but raw; the saved flag wins, but a raw
        // tone never refines.
        AiFeature.SetRefineEnabled(config, saved.RefineEnabled && saved.Style != "raw");

        if (saved.PrivacyRestoreStyle != null && config.Output.PrivacyRestore is { } snapshot)
        {
            snapshot.AiStyle = saved.PrivacyRestoreStyle;
            snapshot.RefineEnabled = saved.PrivacyRestoreRefineEnabled;
        }
    }
}
