namespace SELVILOR.App.Config;

/// <summary>
/// Whether local AI (Gemma) may run or be offered, and which Privacy preset this machine supports.
/// Local AI runs only after the user opted in, with the selected model on disk, on a machine whose
/// effective tier is strong (Whisper on a dedicated GPU and Gemma measured fast enough).
/// </summary>
public static class LocalLlmAvailability
{
    public static bool CanUseLocalBackend(AppConfig config) => LocalBackendDisableReasonKey(config) is null;

    /// <summary>
    /// Null when the local backend can be used; otherwise the Lang key of the reason it cannot.
    /// What the hardware rules out comes first, then the user's choice, the model and the bench.
    /// </summary>
    public static string? LocalBackendDisableReasonKey(AppConfig config)
    {
        var hw = config.Engine.Hardware;
        if (RuntimeProfileResolver.GetEffectiveTier(config) == HardwareGpuTier.Weak
            || hw.RuntimeProfile == RuntimeProfileResolver.NonDedicated)
            return "local_ai_disabled_no_gpu";
        if (MeasuredTooSlow(hw))
            return "local_ai_disabled_too_slow";
        if (config.Ai.LocalLlmOptIn != true)
            return "local_ai_disabled_not_opted_in";
        if (!LocalLlmModelCatalog.IsModelReady(config))
            return "local_ai_disabled_no_model";
        // What is left is a tier that is unknown or medium without a Gemma result.
        if (!HardwareGpuTier.AllowsLocalBackend(config))
            return "local_ai_disabled_not_measured";
        return null;
    }

    /// <summary>The model is already on disk but the user has not opted in: turning it on needs no download.</summary>
    public static bool CanOfferLocalAiEnable(AppConfig config) =>
        config.Ai.LocalLlmOptIn != true
        && !MeasuredTooSlow(config.Engine.Hardware)
        && LocalLlmModelCatalog.IsModelReady(config);

    /// <summary>
    /// The model is not on disk and the bench has not already found this machine too slow for it.
    /// Where no GPU was seen, the download form asks the user to confirm one.
    /// </summary>
    public static bool CanOfferLocalModelDownload(AppConfig config) =>
        !MeasuredTooSlow(config.Engine.Hardware)
        && !LocalLlmModelCatalog.IsModelReady(config);

    /// <summary>
    /// Unavailable: the machine runs as weak, so Whisper cannot transcribe locally. Full: local AI
    /// runs. NeedsGemma: the machine is strong enough for local AI but it is not turned on or the
    /// model is missing. WhisperOnly: otherwise (local AI too slow, not measured, or an integrated
    /// GPU), Privacy keeps local dictation with the raw tone.
    /// </summary>
    public static PrivacyPresetMode GetPrivacyPresetMode(AppConfig config)
    {
        if (RuntimeProfileResolver.GetEffectiveTier(config) == HardwareGpuTier.Weak)
            return PrivacyPresetMode.Unavailable;
        if (CanUseLocalBackend(config))
            return PrivacyPresetMode.Full;
        if (HardwareGpuTier.AllowsLocalBackend(config))
            return PrivacyPresetMode.NeedsGemma;
        return PrivacyPresetMode.WhisperOnly;
    }

    /// <summary>Null when Privacy can be turned on; otherwise the Lang key of the reason it cannot.</summary>
    public static string? PrivacyBlockReasonKey(AppConfig config) => GetPrivacyPresetMode(config) switch
    {
        PrivacyPresetMode.Unavailable => "privacy_unavailable_hardware",
        PrivacyPresetMode.NeedsGemma => "privacy_needs_gemma",
        _ => null,
    };

    /// <summary>The Gemma bench ran and found this machine too slow.</summary>
    private static bool MeasuredTooSlow(HardwareConfig hw)
        => HardwareGpuTier.NormalizeLocalAiBench(hw.LocalAiBenchTier) == HardwareGpuTier.Medium;
}
