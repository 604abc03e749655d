/*
 * Decides local model use: enabled only when AI is on, backend mode is local and the local backend
 * is usable; preloaded at recording only for translate profiles or with refine on.
 */
using SELVILOR.App.Config;

namespace SELVILOR.App.Services;

internal static class LocalLlmWarmRules
{
    public static bool IsLocalLlmEnabled(AppConfig config) =>
        AiFeature.IsAiEnabled(config)
        && AiBackendMode.IsLocal(config)
        && LocalLlmAvailability.CanUseLocalBackend(config);

    // Csak akkor, ha a rögzítés Whisper-rel fut.
    public static bool ShouldPreloadTextGemmaOnRecording(AppConfig config, string profileId)
    {
        if (WhisperProfileDefaults.SkipsWhisper(config.Engine.Asr.Performance.SpeedProfile))
            return false;

        if (!IsLocalLlmEnabled(config))
            return false;

        // A null profileId skips the translate check and falls through to the refine setting.
        if (profileId != null && DictationProfile.IsTranslate(profileId))
            return true;

        return AiFeature.IsRefineEnabled(config);
    }
}
