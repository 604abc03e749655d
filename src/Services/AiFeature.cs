using SELVILOR.App.Config;

namespace SELVILOR.App.Services;

/// <summary>
/// The AI switches of the config: AI as a whole, the refine step and the HU→EN translation. The
/// refine flag is kept in Ai and mirrored into Output, which ConfigNormalizer overwrites from Ai on
/// every load.
/// </summary>
public static class AiFeature
{
    public static bool IsAiEnabled(AppConfig config) => config.Ai.Enabled;

    public static bool IsRefineEnabled(AppConfig config) => config.Ai.Enabled && config.Ai.RefineEnabled;

    private static bool IsTranslateEnabled(AppConfig config) => config.Ai.Enabled && config.Ai.TranslateEnabled;

    /// <summary>True when AI is on and at least one AI step (refine or translate) uses it.</summary>
    public static bool IsAnyAiEnabled(AppConfig config) => IsRefineEnabled(config) || IsTranslateEnabled(config);

    public static void SetAiEnabled(AppConfig config, bool enabled) => config.Ai.Enabled = enabled;

    public static void SetRefineEnabled(AppConfig config, bool enabled)
    {
        config.Ai.RefineEnabled = enabled;
        config.Output.RefineEnabled = enabled;
    }

    public static void SetTranslateEnabled(AppConfig config, bool enabled) => config.Ai.TranslateEnabled = enabled;

    /// <summary>
    /// Choosing the translate profile turns AI and the translate step on, so the chosen mode can
    /// run. Other profiles leave the switches as they are. Privacy's constraints, applied after
    /// this by the callers, may switch translation off again.
    /// </summary>
    public static void EnsureTranslateReadyForProfile(AppConfig config, string? profileId)
    {
        if (!DictationProfile.IsTranslate(profileId) || IsTranslateEnabled(config))
            return;

        SetAiEnabled(config, true);
        SetTranslateEnabled(config, true);
    }
}
