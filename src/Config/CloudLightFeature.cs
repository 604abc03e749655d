namespace SELVILOR.App.Config;

/// <summary>
/// Cloud light: the recording itself goes to the vendor's server, which transcribes and refines (or
/// translates) it in one step, in place of local Whisper and the separate AI step.
/// </summary>
public static class CloudLightFeature
{
    /// <summary>
    /// On when the speed profile is cloud_light. Privacy and the AI switch are not part of it: the
    /// callers check those themselves and refuse rather than fall back.
    /// </summary>
    public static bool IsEnabled(AppConfig config)
        => WhisperProfileDefaults.IsCloudLight(config.Engine.Asr.Performance.SpeedProfile);

    /// <summary>
    /// The server's mode is the profile id (dictate_hu, dictate_en or translate_hu_en); an unknown id
    /// is the Hungarian dictation.
    /// </summary>
    public static string ResolveMode(ProfileHotkeyBinding profile) => DictationProfile.Normalize(profile.Id);
}
