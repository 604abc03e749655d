namespace SELVILOR.App.Config;

/// <summary>
/// The hardware tiers the bench stores. "strong" runs local Whisper on the GPU and local AI,
/// "medium" runs Whisper on the GPU but local AI is too slow or not measured, "weak" has no usable
/// GPU, and "unknown" means no complete measurement yet.
/// </summary>
public static class HardwareGpuTier
{
    public const string Unknown = "unknown";
    public const string Weak = "weak";
    public const string Medium = "medium";
    public const string Strong = "strong";

    /// <summary>Local-AI bench value for a GPU that passed Whisper but whose local AI was not measured.</summary>
    public const string NotMeasured = "not_measured";

    /// <summary>Trimmed, any case; anything that is not strong, medium or weak becomes "unknown".</summary>
    public static string Normalize(string? tier) => tier?.Trim().ToLowerInvariant() switch
    {
        Strong => Strong,
        Medium => Medium,
        Weak => Weak,
        _ => Unknown,
    };

    /// <summary>
    /// The local-AI bench result: "strong", "medium" (too slow) or "not_measured". Anything else is
    /// null, meaning no result.
    /// </summary>
    public static string? NormalizeLocalAiBench(string? tier) => tier?.Trim().ToLowerInvariant() switch
    {
        Strong => Strong,
        Medium => Medium,
        NotMeasured => NotMeasured,
        _ => null,
    };

    public static bool IsLocalAiNotMeasured(HardwareConfig hw)
        => NormalizeLocalAiBench(hw.LocalAiBenchTier) == NotMeasured;

    /// <summary>
    /// The detected tier the policies use. Strong means local AI runs well, so a strong GPU whose
    /// local-AI bench is too slow or not measured counts as medium.
    /// </summary>
    public static string PolicyDetectedTier(HardwareConfig hw)
    {
        var tier = Normalize(hw.DetectedTier);
        if (tier == Strong && NormalizeLocalAiBench(hw.LocalAiBenchTier) is Medium or NotMeasured)
            return Medium;
        return tier;
    }

    /// <summary>Local AI (Gemma) needs the strong tier after the runtime profile's cap.</summary>
    public static bool AllowsLocalBackend(AppConfig config)
        => RuntimeProfileResolver.GetEffectiveTier(config) == Strong;

    /// <summary>1 for weak, 2 for medium, 3 for strong, 0 for unknown.</summary>
    internal static int Rank(string? tier) => Normalize(tier) switch
    {
        Weak => 1,
        Medium => 2,
        Strong => 3,
        _ => 0,
    };

    /// <summary>The short label of the system tab ("Ultra", "High", "Standard").</summary>
    public static string LabelLangKey(string? tier) => Normalize(tier) switch
    {
        Strong => "hardware_tier_label_strong",
        Medium => "hardware_tier_label_medium",
        Weak => "hardware_tier_label_weak",
        _ => "hardware_tier_label_measuring",
    };

    /// <summary>The description used in the recommendation summary.</summary>
    public static string LangKey(string? tier) => Normalize(tier) switch
    {
        Strong => "hardware_tier_strong",
        Medium => "hardware_tier_medium",
        Weak => "hardware_tier_weak",
        _ => "hardware_tier_unknown",
    };
}
