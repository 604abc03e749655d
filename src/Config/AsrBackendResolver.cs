namespace SELVILOR.App.Config;

/// <summary>The whisper-cli backend: "cpu", "vulkan", or "auto" until the runtime profile decides.</summary>
public static class AsrBackendResolver
{
    public const string Auto = "auto";
    public const string Cpu = "cpu";
    public const string Vulkan = "vulkan";

    /// <summary>
    /// The stored choice. Older files kept "auto" in backend and the probe's pick in
    /// resolved_backend, so for "auto" (or a missing or unknown value) that pick becomes the choice.
    /// </summary>
    public static string NormalizeBackendChoice(string? backend, string? resolvedBackend)
    {
        var choice = NormalizeBackend(backend);
        return choice == Auto ? NormalizeBackend(resolvedBackend) : choice;
    }

    /// <summary>The backend whisper-cli runs with; "auto" is resolved from the runtime profile.</summary>
    public static string EffectiveBackend(AppConfig config)
    {
        var backend = NormalizeBackend(config.Engine.Asr.Backend);
        return backend == Auto ? ForRuntimeProfile(config.Engine.Hardware) : backend;
    }

    /// <summary>Trimmed, any case; anything other than cpu or vulkan is "auto".</summary>
    internal static string NormalizeBackend(string? backend) => backend?.Trim().ToLowerInvariant() switch
    {
        Cpu => Cpu,
        Vulkan => Vulkan,
        _ => Auto,
    };

    /// <summary>Vulkan for a GPU (or undecided) profile when Vulkan compute is available, else CPU.</summary>
    internal static string ForRuntimeProfile(HardwareConfig hw)
        => hw.RuntimeProfile != RuntimeProfileResolver.Cpu && hw.VulkanComputeAvailable ? Vulkan : Cpu;
}
