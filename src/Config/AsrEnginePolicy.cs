namespace SELVILOR.App.Config;

/// <summary>Which transcription engine the hardware allows: local Whisper or Gemini in the cloud.</summary>
public static class AsrEnginePolicy
{
    public static string GetEffectiveTier(AppConfig config) => RuntimeProfileResolver.GetEffectiveTier(config);

    /// <summary>
    /// A weak machine cannot run local Whisper. On an integrated GPU local Whisper is allowed only
    /// while no AI polish or translation is on; a dedicated GPU allows both. A machine not measured
    /// yet is not blocked.
    /// </summary>
    public static bool AllowsWhisperLocalTranscription(AppConfig config)
    {
        if (GetEffectiveTier(config) == HardwareGpuTier.Weak)
            return false;

        var aiOn = config.Ai.Enabled && (config.Ai.RefineEnabled || config.Ai.TranslateEnabled);
        return !(config.Engine.Hardware.RuntimeProfile == RuntimeProfileResolver.NonDedicated && aiOn);
    }

    /// <summary>True when audio has to go to Gemini because local Whisper is not allowed.</summary>
    public static bool RequiresGeminiCloudTranscription(AppConfig config)
        => !AllowsWhisperLocalTranscription(config);

    /// <summary>Moves a local Whisper speed profile to cloud_light when the hardware rules forbid it.</summary>
    public static void Enforce(AppConfig config)
    {
        var perf = config.Engine.Asr.Performance;
        if (!WhisperProfileDefaults.IsCloudLight(perf.SpeedProfile) && RequiresGeminiCloudTranscription(config))
            perf.SpeedProfile = WhisperProfileDefaults.CloudLight;
    }
}
