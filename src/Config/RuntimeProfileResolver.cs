namespace SELVILOR.App.Config;

/// <summary>
/// The runtime profile (Settings: "Runtime profile (test)") says which device the engines run on:
/// a dedicated GPU, an integrated GPU or the CPU. It caps the measured tier, so a strong machine
/// can be run as a weaker one, and the ASR backend follows it.
/// </summary>
public static class RuntimeProfileResolver
{
    public const string Auto = "auto";
    public const string Dedicated = "dedicated";
    public const string NonDedicated = "non_dedicated";
    public const string Cpu = "cpu";

    /// <summary>
    /// The stored value trimmed, lower-cased, with "-" read as "_". The current names and the tier
    /// names older files stored are kept for MigrateRuntimeProfileStorage; anything else, empty or
    /// null is "auto".
    /// </summary>
    public static string NormalizeRuntimeProfile(string? profile)
    {
        var p = profile?.Trim().ToLowerInvariant().Replace('-', '_');
        return p is Dedicated or NonDedicated or Cpu
            or HardwareGpuTier.Strong or HardwareGpuTier.Medium or HardwareGpuTier.Weak
            ? p
            : Auto;
    }

    /// <summary>
    /// Older files stored the tier the profile runs as ("strong", "medium", "weak"); these become
    /// the device names that give the same tier cap.
    /// </summary>
    public static string MigrateRuntimeProfileStorage(string? profile) => NormalizeRuntimeProfile(profile) switch
    {
        HardwareGpuTier.Strong => Dedicated,
        HardwareGpuTier.Medium => NonDedicated,
        HardwareGpuTier.Weak => Cpu,
        var p => p,
    };

    /// <summary>
    /// The profile a measured machine gets: strong runs on a dedicated GPU, medium on the dedicated
    /// GPU when one is usable and otherwise as an integrated GPU, weak on the CPU. Without a tier
    /// it stays "auto".
    /// </summary>
    public static string ResolveRuntimeProfileDefault(HardwareConfig hw) => HardwareGpuTier.PolicyDetectedTier(hw) switch
    {
        HardwareGpuTier.Strong => Dedicated,
        HardwareGpuTier.Medium => HasUsableDedicatedGpu(hw) ? Dedicated : NonDedicated,
        HardwareGpuTier.Weak => Cpu,
        _ => Auto,
    };

    /// <summary>
    /// Replaces a stored "auto" on load with a concrete profile. A measured tier decides as after a
    /// bench; without one the stored ASR backend does: an explicit Vulkan choice keeps a GPU
    /// profile, anything else starts on the CPU until a bench sets the profile.
    /// </summary>
    public static string ResolveStoredRuntimeProfile(AppConfig config)
    {
        var hw = config.Engine.Hardware;
        if (HardwareGpuTier.PolicyDetectedTier(hw) != HardwareGpuTier.Unknown)
            return ResolveRuntimeProfileDefault(hw);

        if (AsrBackendResolver.NormalizeBackend(config.Engine.Asr.Backend) == AsrBackendResolver.Vulkan)
            return HasUsableDedicatedGpu(hw) ? Dedicated : NonDedicated;

        return Cpu;
    }

    /// <summary>A dedicated NVIDIA/AMD card was detected and Vulkan compute works, which both engines use.</summary>
    public static bool HasUsableDedicatedGpu(HardwareConfig hw)
        => hw.DedicatedGpuPresent == true && hw.VulkanComputeAvailable;

    /// <summary>
    /// Moves an integrated-GPU profile to the dedicated one once a dedicated GPU is detected and the
    /// default profile for the measured tier is dedicated. True when the profile changed.
    /// </summary>
    public static bool TryUpgradeRuntimeProfileForDedicatedGpu(AppConfig config)
    {
        var hw = config.Engine.Hardware;
        if (hw.RuntimeProfile != NonDedicated || ResolveRuntimeProfileDefault(hw) != Dedicated)
            return false;

        hw.RuntimeProfile = Dedicated;
        return true;
    }

    /// <summary>
    /// The policy tier capped by the runtime profile: the CPU profile runs as weak, the integrated
    /// GPU profile at most as medium. "unknown" stays unknown.
    /// </summary>
    public static string GetEffectiveTier(AppConfig config)
    {
        var hw = config.Engine.Hardware;
        var tier = HardwareGpuTier.PolicyDetectedTier(hw);
        var cap = hw.RuntimeProfile switch
        {
            Cpu => HardwareGpuTier.Weak,
            NonDedicated => HardwareGpuTier.Medium,
            _ => HardwareGpuTier.Strong,
        };
        return HardwareGpuTier.Rank(tier) <= HardwareGpuTier.Rank(cap) ? tier : cap;
    }

    /// <summary>
    /// Derives the ASR backend from the profile: a GPU profile runs on Vulkan when Vulkan compute is
    /// available, everything else on the CPU. An "auto" profile leaves the backend as it is.
    /// </summary>
    public static void SyncAsrBackendFromRuntimeProfile(AppConfig config)
    {
        var hw = config.Engine.Hardware;
        if (hw.RuntimeProfile == Auto)
            return;

        config.Engine.Asr.Backend = AsrBackendResolver.ForRuntimeProfile(hw);
    }
}
