/*
 * Normalizes a loaded AppConfig in place. AI style, backend, models, speed profile, hardware tier
 * and runtime profile are each canonicalized, and an auto runtime profile is resolved to a stored
 * one. The output refine flag is copied from the AI settings, then the legacy local LLM opt-in
 * migration runs before unmeasured local AI is marked.
 */
using System;
using SELVILOR.App.Services;

namespace SELVILOR.App.Config;

internal static class ConfigNormalizer
{
    /// <summary>
    /// Matching ignores case and surrounding whitespace, so " Business " becomes business; null,
    /// blank or unknown styles all become raw.
    /// </summary>
    internal static string NormalizeAiStyle(string? style)
    {
        var normalized = style?.Trim().ToLowerInvariant();
        return normalized switch
        {
            "business" => "business",
            "friendly" => "friendly",
            "raw" => "raw",
            _ => "raw",
        };
    }

    internal static string NormalizeAsrModel(string? model)
        => AsrModelDefaults.NormalizeModelId(model);

    public static void Apply(AppConfig config, bool yamlHadLocalLlmOptInKey = false)
    {
        // AI is switched on whatever value was loaded.
        config.Ai.Enabled = true;
        config.Ai.Style = NormalizeAiStyle(config.Ai.Style);
        config.Ai.Backend = AiBackendMode.Normalize(config.Ai.Backend);
        config.Ai.CloudModel = CloudModelDefaults.Normalize(config.Ai.CloudModel);
        config.Ai.LocalModel = LocalLlmModelCatalog.NormalizeId(config.Ai.LocalModel);
        config.Engine.Asr.Performance.SpeedProfile =
            WhisperProfileDefaults.NormalizeSelection(config.Engine.Asr.Performance.SpeedProfile);
        config.Engine.Hardware.DetectedTier = HardwareGpuTier.Normalize(config.Engine.Hardware.DetectedTier);
        config.Engine.Hardware.RuntimeProfile =
            RuntimeProfileResolver.MigrateRuntimeProfileStorage(config.Engine.Hardware.RuntimeProfile);

        // Runs after migration, so only a migrated auto value is replaced by a concrete resolved
        // profile.
        if (config.Engine.Hardware.RuntimeProfile == "auto")
            config.Engine.Hardware.RuntimeProfile =
                RuntimeProfileResolver.ResolveStoredRuntimeProfile(config);

        config.Output.RefineEnabled = config.Ai.RefineEnabled;
        config.Output.ActiveContextPresetId = ContextPresetId.Normalize(config.Output.ActiveContextPresetId);
        // Runs before MarkUnmeasuredLocalAi, which reads LocalLlmOptIn as this migration leaves
        // it.
        LocalLlmInstallPolicy.ApplyLegacyOptInMigration(config, yamlHadLocalLlmOptInKey);
        MarkUnmeasuredLocalAi(config.Engine.Hardware, config.Ai.LocalLlmOptIn);
    }

    internal static void MarkUnmeasuredLocalAi(HardwareConfig hw, bool? localLlmOptIn)
    {
        // A null or medium bench tier becomes not_measured only when opt-in is not true, the
        // Whisper GPU probe passed and the detected tier normalizes to medium.
        if (localLlmOptIn == true || !hw.WhisperGpuProbeOk)
            return;

        if (HardwareGpuTier.Normalize(hw.DetectedTier) != "medium")
            return;

        if (hw.LocalAiBenchTier == null || hw.LocalAiBenchTier == "medium")
            hw.LocalAiBenchTier = "not_measured";
    }
}
