/*
 * Checks the pure rules behind the hardware settings: normalising tier, bench, runtime-profile and
 * ASR-backend strings, filling bench fields that older files lack, and detecting a pending second
 * bench phase. It also checks how the runtime profile caps the effective tier and sets the ASR
 * backend, and how AsrEnginePolicy limits local transcription. Each case builds a HardwareConfig
 * or an AppConfig through Measured and calls static helpers, with no I/O.
 */
using SELVILOR.App.Config;

namespace SELVILOR.App.Tests;

public class HardwareTierRulesTests
{
    /// <summary>
    /// Builds a config that looks freshly measured: tier, local AI bench tier and runtime profile
    /// as given, with the GPU and Vulkan flags true except on weak.
    /// </summary>
    private static AppConfig Measured(string tier, string? localAiBench, string runtimeProfile)
    {
        var config = new AppConfig();
        var hw = config.Engine.Hardware;
        hw.DetectedTier = tier;
        hw.LocalAiBenchTier = localAiBench;
        hw.WhisperGpuProbeOk = tier != "weak";
        hw.VulkanComputeAvailable = tier != "weak";
        // A probe time is set, so the config counts as a real measurement rather than a
        // never-probed default.
        hw.LastProbeUtc = DateTimeOffset.UtcNow;
        hw.RuntimeProfile = runtimeProfile;
        return config;
    }

    [Fact]
    public void Unknown_tier_values_become_unknown_and_unknown_bench_values_become_null()
    {
        // Tier names are trimmed and lower-cased; a name outside the known set and null both
        // become "unknown".
        Assert.Equal("strong", HardwareGpuTier.Normalize(" Strong "));
        Assert.Equal("unknown", HardwareGpuTier.Normalize("ultra"));
        Assert.Equal("unknown", HardwareGpuTier.Normalize(null));

        // The bench field accepts "not_measured" in any case, but a plain tier name such as "weak"
        // and an empty string are dropped to null.
        Assert.Equal("not_measured", HardwareGpuTier.NormalizeLocalAiBench("NOT_MEASURED"));
        Assert.Null(HardwareGpuTier.NormalizeLocalAiBench("weak"));
        Assert.Null(HardwareGpuTier.NormalizeLocalAiBench(""));
    }

    [Fact]
    public void Legacy_runtime_profiles_migrate_to_device_names_and_unknown_ones_to_auto()
    {
        // Whitespace is trimmed, case is ignored and the hyphen becomes an underscore; null falls
        // back to "auto".
        Assert.Equal("non_dedicated", RuntimeProfileResolver.NormalizeRuntimeProfile(" Non-Dedicated "));
        Assert.Equal("auto", RuntimeProfileResolver.NormalizeRuntimeProfile(null));
        Assert.Equal("auto", RuntimeProfileResolver.MigrateRuntimeProfileStorage("turbo"));

        // Stored tier names from older files map to device names: strong to dedicated, medium to
        // non_dedicated, weak to cpu.
        Assert.Equal("dedicated", RuntimeProfileResolver.MigrateRuntimeProfileStorage("strong"));
        Assert.Equal("non_dedicated", RuntimeProfileResolver.MigrateRuntimeProfileStorage("medium"));
        Assert.Equal("cpu", RuntimeProfileResolver.MigrateRuntimeProfileStorage("weak"));
    }

    [Fact]
    public void Legacy_files_holding_only_the_tier_get_the_bench_fields_inferred()
    {
        var strong = new HardwareConfig { DetectedTier = "strong" };
        // A stored strong tier implies both that the GPU probe passed and that the local AI bench
        // was strong.
        HardwareBenchState.InferLegacyFields(strong);
        Assert.True(strong.WhisperGpuProbeOk);
        Assert.Equal("strong", strong.LocalAiBenchTier);

        var medium = new HardwareConfig { DetectedTier = "medium" };
        HardwareBenchState.InferLegacyFields(medium);
        Assert.True(medium.WhisperGpuProbeOk);
        // Medium implies a working GPU probe but leaves the local AI tier unknown.
        Assert.Null(medium.LocalAiBenchTier);

        var weak = new HardwareConfig { DetectedTier = "weak" };
        HardwareBenchState.InferLegacyFields(weak);
        Assert.False(weak.WhisperGpuProbeOk);

        // A stored measurement is kept as it is.
        var measured = new HardwareConfig { DetectedTier = "strong", LocalAiBenchTier = "medium", WhisperGpuProbeOk = true };
        // An existing LocalAiBenchTier is not overwritten by the inferred value.
        HardwareBenchState.InferLegacyFields(measured);
        Assert.Equal("medium", measured.LocalAiBenchTier);
    }

    [Fact]
    public void A_saved_whisper_phase_without_a_tier_is_a_pending_gemma_bench()
    {
        // An unknown tier with a passed GPU probe and a probe time means the first phase ran and
        // the second is still owed.
        var hw = new HardwareConfig { DetectedTier = "unknown", WhisperGpuProbeOk = true, LastProbeUtc = DateTimeOffset.UtcNow };
        Assert.True(HardwareBenchState.IsGemmaBenchPending(hw));

        // Any stored local AI result, even "not_measured", ends the pending state; a default
        // config has never been probed.
        hw.LocalAiBenchTier = "not_measured";
        Assert.False(HardwareBenchState.IsGemmaBenchPending(hw));
        Assert.False(HardwareBenchState.IsGemmaBenchPending(new HardwareConfig()));
    }

    [Fact]
    public void An_auto_backend_takes_the_legacy_resolved_backend_and_an_explicit_choice_wins()
    {
        // "auto" takes the older resolved backend, lower-cased; null is treated like "auto".
        Assert.Equal("vulkan", AsrBackendResolver.NormalizeBackendChoice("auto", "Vulkan"));
        Assert.Equal("cpu", AsrBackendResolver.NormalizeBackendChoice(null, "cpu"));
        // An explicit choice, trimmed and lower-cased, wins over the older value; an unrecognised
        // choice with nothing older falls back to "auto".
        Assert.Equal("cpu", AsrBackendResolver.NormalizeBackendChoice(" CPU ", "vulkan"));
        Assert.Equal("auto", AsrBackendResolver.NormalizeBackendChoice("cuda", null));
    }

    [Fact]
    public void The_runtime_profile_caps_the_tier_and_sets_the_asr_backend()
    {
        // Strong needs a fast local AI; otherwise the policy reads it as medium.
        Assert.Equal("medium", HardwareGpuTier.PolicyDetectedTier(Measured("strong", "medium", "dedicated").Engine.Hardware));

        // With a strong local AI bench and the dedicated profile, the strong tier holds and the
        // local AI backend is allowed.
        var strong = Measured("strong", "strong", "dedicated");
        Assert.Equal("strong", RuntimeProfileResolver.GetEffectiveTier(strong));
        Assert.True(HardwareGpuTier.AllowsLocalBackend(strong));

        // The non_dedicated profile caps the effective tier at medium, which no longer allows the
        // local backend, and the sync picks Vulkan for ASR.
        strong.Engine.Hardware.RuntimeProfile = "non_dedicated";
        Assert.Equal("medium", RuntimeProfileResolver.GetEffectiveTier(strong));
        Assert.False(HardwareGpuTier.AllowsLocalBackend(strong));
        RuntimeProfileResolver.SyncAsrBackendFromRuntimeProfile(strong);
        Assert.Equal("vulkan", strong.Engine.Asr.Backend);

        // The cpu profile caps the tier at weak and moves ASR to the CPU.
        strong.Engine.Hardware.RuntimeProfile = "cpu";
        Assert.Equal("weak", RuntimeProfileResolver.GetEffectiveTier(strong));
        RuntimeProfileResolver.SyncAsrBackendFromRuntimeProfile(strong);
        Assert.Equal("cpu", strong.Engine.Asr.Backend);

        var medium = Measured("medium", "medium", "auto");
        // Under "auto", the default profile follows DedicatedGpuPresent alone.
        medium.Engine.Hardware.DedicatedGpuPresent = false;
        Assert.Equal("non_dedicated", RuntimeProfileResolver.ResolveRuntimeProfileDefault(medium.Engine.Hardware));
        medium.Engine.Hardware.DedicatedGpuPresent = true;
        Assert.Equal("dedicated", RuntimeProfileResolver.ResolveRuntimeProfileDefault(medium.Engine.Hardware));
    }

    [Fact]
    public void Local_whisper_is_blocked_on_weak_machines_and_on_an_integrated_gpu_with_ai_polish()
    {
        var weak = Measured("weak", null, "cpu");
        weak.Engine.Asr.Performance.SpeedProfile = "accurate";
        // On weak hardware the policy replaces the local "accurate" profile with "cloud_light".
        AsrEnginePolicy.Enforce(weak);
        Assert.Equal("cloud_light", weak.Engine.Asr.Performance.SpeedProfile);

        var igpu = Measured("medium", "medium", "non_dedicated");
        // On a non_dedicated machine, AI refinement forces cloud transcription, and without it
        // local transcription is allowed.
        igpu.Ai.RefineEnabled = true;
        Assert.True(AsrEnginePolicy.RequiresGeminiCloudTranscription(igpu));
        igpu.Ai.RefineEnabled = false;
        Assert.True(AsrEnginePolicy.AllowsWhisperLocalTranscription(igpu));

        var dedicated = Measured("medium", "medium", "dedicated");
        dedicated.Ai.RefineEnabled = true;
        dedicated.Engine.Asr.Performance.SpeedProfile = "accurate";
        // A dedicated GPU keeps local "accurate" even with refinement on.
        AsrEnginePolicy.Enforce(dedicated);
        Assert.Equal("accurate", dedicated.Engine.Asr.Performance.SpeedProfile);
    }
}
