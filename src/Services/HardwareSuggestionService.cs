/*
 * Turns a hardware tier into recommended ASR and AI settings and keeps backend choices consistent
 * with the hardware. ApplyForTier writes the settings and records the tier in
 * SuggestionsAppliedForTier. ApplyForTierOnce and TryApplySuggestedSettings check that record to
 * avoid reapplying. EnforceBackendRules runs the ASR engine policy, then syncs the ASR backend
 * from the runtime profile; ApplyForTier calls it before recording the tier.
 */
using SELVILOR.App.Config;
using SELVILOR.App.Localization;

namespace SELVILOR.App.Services;

public static class HardwareSuggestionService
{
    public static bool AllowsLocalBackend(AppConfig config) => HardwareGpuTier.AllowsLocalBackend(config);

    public static void TryApplySuggestedSettings(AppConfig config, bool force = false)
    {
        // The effective tier from the runtime profile resolver is preferred, with the normalized
        // detected tier as fallback. If both are unknown, nothing changes.
        string tier = RuntimeProfileResolver.GetEffectiveTier(config);
        if (tier == "unknown")
            tier = HardwareGpuTier.Normalize(config.Engine.Hardware.DetectedTier);

        if (tier == "unknown")
            return;

        if (force)
        {
            ApplyForTier(config, tier);
            return;
        }

        // When suggestions were already applied for this tier, only the backend rules are
        // reapplied, so values ApplyForTier wrote earlier are not overwritten again.
        if (!ApplyForTierOnce(config, tier))
            EnforceBackendRules(config);
    }

    /// <summary>Apply tier suggestions once per tier (e.g. after a new first-run benchmark).</summary>
    public static bool ApplyForTierOnce(AppConfig config, string tier)
    {
        tier = HardwareGpuTier.Normalize(tier);
        if (tier == "unknown")
            return false;
        // An ordinal match with the recorded tier returns false, telling callers no suggestions
        // were written.
        if (string.Equals(config.Engine.Hardware.SuggestionsAppliedForTier, tier, StringComparison.Ordinal))
            return false;

        ApplyForTier(config, tier);
        return true;
    }

    public static string GetRecommendationMessage(AppConfig config)
    {
        var tier = HardwareGpuTier.Normalize(config.Engine.Hardware.DetectedTier);
        var device = config.Engine.Hardware.VulkanComputeAvailable
            ? "Vulkan (GPU)"
            : "CPU";
        var local = AllowsLocalBackend(config)
            ? Lang.T("hardware_rec_local_ai_yes")
            : Lang.T("hardware_rec_local_ai_no");

        return Lang.T("hardware_rec_summary",
            Lang.T(HardwareGpuTier.LangKey(tier)), device, local);
    }

    public static void ApplyForTier(AppConfig config, string tier)
    {
        tier = HardwareGpuTier.Normalize(tier);
        // With privacy active, the speed profile, cloud backend and AI/refine toggles are left as
        // they are, and preset constraints are re-enforced after the tier settings.
        bool privacy = ContextPresetService.IsPrivacyActive(config);

        config.Ai.CloudModel = "gemini-3.1-flash-lite";
        if (!privacy)
        {
            config.Engine.Asr.Performance.SpeedProfile = "cloud_light";
            config.Ai.Backend = "cloud";
            AiFeature.SetAiEnabled(config, true);
            AiFeature.SetRefineEnabled(config, true);
        }

        // Only strong, medium and weak set thread and processor values; medium and weak also force
        // the CPU ASR backend. Any other tier falls through unchanged.
        switch (tier)
        {
            case "strong":
                config.Engine.Asr.Performance.ThreadPercent = 75;
                config.Engine.Asr.Performance.Processors = 2;
                config.Engine.Asr.Performance.HighProcessPriority = false;
                break;
            case "medium":
            case "weak":
                config.Engine.Asr.Performance.ThreadPercent = 80;
                config.Engine.Asr.Performance.Processors = 0;
                config.Engine.Asr.Performance.HighProcessPriority = false;
                config.Engine.Asr.Backend = "cpu";
                break;
        }

        WhisperProfileDefaults.ApplyDecodeDefaults(config.Engine.Asr.Performance);
        EnforceBackendRules(config);

        if (privacy)
            ContextPresetService.EnsureConstraints(config);

        // Recorded last, so ApplyForTierOnce skips this tier next time.
        config.Engine.Hardware.SuggestionsAppliedForTier = tier;
    }

    public static void EnsureCloudBackendIfLocalDisallowed(AppConfig config)
    {
        if (!AllowsLocalBackend(config) && AiBackendMode.IsLocal(config))
            config.Ai.Backend = "cloud";
    }

    /// <summary>
    /// Enforce GPU-tier and runtime-profile rules after any probe, preset, or manual ASR change.
    /// </summary>
    public static void EnforceBackendRules(AppConfig config)
    {
        AsrEnginePolicy.Enforce(config);
        RuntimeProfileResolver.SyncAsrBackendFromRuntimeProfile(config);
    }
}
