/*
 * Runs the hardware benchmark and writes its outcome into config.Engine.Hardware. ProbeBenchAsync
 * either finishes a pending Gemma bench or runs the full bench, and ProbeAsync reduces that result
 * to a tier plus a Vulkan flag. StoreBenchResult and StoreProbeResult record results, apply the
 * runtime profile and tier suggestions, and both end with
 * HardwareSuggestionService.EnforceBackendRules so backend settings match the stored hardware
 * state.
 */
using SELVILOR.App.Config;

namespace SELVILOR.App.Services;

/// <summary>Hardware capability probe.</summary>
public static class HardwareProbeService
{
    public static async Task<HardwareBenchService.BenchResult> ProbeBenchAsync(
        AppConfig config,
        IProgress<int>? progress = null,
        CancellationToken ct = default)
    {
        // A pending Gemma bench is completed only when the state reports it can run; otherwise a
        // fresh full bench runs.
        if (HardwareBenchState.IsGemmaBenchPending(config.Engine.Hardware)
            && HardwareBenchState.CanRunGemmaBench(config))
            return await HardwareBenchService.CompletePendingGemmaBenchAsync(config, progress, ct).ConfigureAwait(false);

        return await HardwareBenchService.RunAsync(config, progress, ct).ConfigureAwait(false);
    }

    public static async Task<ProbeResult> ProbeAsync(
        AppConfig config,
        IProgress<int>? progress = null,
        CancellationToken ct = default)
    {
        var bench = await ProbeBenchAsync(config, progress, ct).ConfigureAwait(false);
        return new ProbeResult(bench.Tier, bench.VulkanComputeAvailable);
    }

    public static void StoreBenchResult(AppConfig config, HardwareBenchService.BenchResult bench)
    {
        config.Engine.Hardware.WhisperGpuProbeOk = bench.WhisperGpuOk;
        config.Engine.Hardware.VulkanComputeAvailable = bench.VulkanComputeAvailable;
        config.Engine.Hardware.DedicatedGpuPresent = DedicatedGpuDetector.HasDedicatedNvidiaOrAmd();
        config.Engine.Hardware.LastProbeUtc = DateTimeOffset.UtcNow;

        // An incomplete bench (Whisper phase saved, Gemma pending) stores the tier as unknown.
        // ApplyRuntimeProfileAndSuggestions is not called, so no suggestions are applied yet.
        if (bench.IsComplete)
        {
            config.Engine.Hardware.DetectedTier = bench.Tier;
            // Bench outcome mapping: not measured gives "not_measured", LocalAiOk true gives
            // "strong", false gives "medium", and a null LocalAiOk stores null.
            config.Engine.Hardware.LocalAiBenchTier = bench.GemmaNotMeasured
                ? "not_measured"
                : bench.LocalAiOk is { } localAiOk
                    ? (localAiOk ? "strong" : "medium")
                    : null;
            ApplyRuntimeProfileAndSuggestions(config, bench.Tier);
        }
        else
        {
            config.Engine.Hardware.DetectedTier = "unknown";
            config.Engine.Hardware.LocalAiBenchTier = null;
            AppLogger.Info("Hardware probe: Whisper phase saved — Gemma bench pending");
        }

        HardwareSuggestionService.EnforceBackendRules(config);
    }

    public static void StoreProbeResult(AppConfig config, ProbeResult result)
    {
        config.Engine.Hardware.DetectedTier = result.Tier;
        config.Engine.Hardware.DedicatedGpuPresent = DedicatedGpuDetector.HasDedicatedNvidiaOrAmd();
        config.Engine.Hardware.LastProbeUtc = DateTimeOffset.UtcNow;
        config.Engine.Hardware.VulkanComputeAvailable = result.VulkanComputeAvailable;
        HardwareBenchState.InferLegacyFields(config.Engine.Hardware);
        ApplyRuntimeProfileAndSuggestions(config, result.Tier);
        HardwareSuggestionService.EnforceBackendRules(config);
    }

    private static void ApplyRuntimeProfileAndSuggestions(AppConfig config, string benchTier)
    {
        // After normalization, an unknown tier leaves RuntimeProfile untouched and skips
        // suggestions. Any other tier re-resolves the profile first. Suggestions then apply only
        // if the user has not overridden them, and ApplyForTierOnce limits them to once per tier.
        benchTier = HardwareGpuTier.Normalize(benchTier);

        if (benchTier != "unknown")
            config.Engine.Hardware.RuntimeProfile =
                RuntimeProfileResolver.ResolveRuntimeProfileDefault(config.Engine.Hardware);

        if (benchTier == "unknown")
            return;

        if (!config.Engine.Hardware.UserOverrodeSuggestions)
            HardwareSuggestionService.ApplyForTierOnce(config, benchTier);
    }

    public sealed record ProbeResult(string Tier, bool VulkanComputeAvailable);
}
