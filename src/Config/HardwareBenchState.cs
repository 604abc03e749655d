using SELVILOR.App.Services;

namespace SELVILOR.App.Config;

/// <summary>
/// The two-phase bench as stored: the Whisper GPU phase, then the local-AI (Gemma) phase, which
/// needs the local model and engine.
/// </summary>
public static class HardwareBenchState
{
    /// <summary>
    /// The Whisper phase was saved with a working GPU but the Gemma phase has not run: the tier is
    /// still "unknown" and there is no local-AI result.
    /// </summary>
    public static bool IsGemmaBenchPending(HardwareConfig hw)
        => hw.LastProbeUtc is not null
           && hw.WhisperGpuProbeOk
           && HardwareGpuTier.Normalize(hw.DetectedTier) == HardwareGpuTier.Unknown
           && HardwareGpuTier.NormalizeLocalAiBench(hw.LocalAiBenchTier) is null;

    /// <summary>The Gemma phase can run once the llama engine and the selected local model are installed.</summary>
    public static bool CanRunGemmaBench(AppConfig config)
        => LocalLlmBootstrap.IsEngineReady() && LocalLlmBootstrap.IsModelReady(config);

    /// <summary>
    /// Files from before the two-phase bench hold only the tier. Strong and medium both ran Whisper
    /// on the GPU, and strong also meant local AI was fast enough; a medium local-AI result is left
    /// open (ConfigNormalizer marks it not measured). Fields already measured are kept.
    /// </summary>
    public static void InferLegacyFields(HardwareConfig hw)
    {
        if (hw.WhisperGpuProbeOk || hw.LocalAiBenchTier is not null)
            return;

        switch (HardwareGpuTier.Normalize(hw.DetectedTier))
        {
            case HardwareGpuTier.Strong:
                hw.WhisperGpuProbeOk = true;
                hw.LocalAiBenchTier = HardwareGpuTier.Strong;
                break;
            case HardwareGpuTier.Medium:
                hw.WhisperGpuProbeOk = true;
                break;
        }
    }
}
