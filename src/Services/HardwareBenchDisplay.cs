/*
 * Chooses the localized system-tab label for the detected machine tier, checking in order: never
 * probed, Gemma bench pending, local AI not measured, then the normalized effective tier. An
 * "unknown" tier is shown with the same measuring label as a pending bench.
 */
using SELVILOR.App.Config;
using SELVILOR.App.Localization;

namespace SELVILOR.App.Services;

/// <summary>Single place for system-tab tier copy.</summary>
public static class HardwareBenchDisplay
{
    public static string FormatDetectedMachineLabel(SELVILOR.App.Config.AppConfig config)
    {
        var hw = config.Engine.Hardware;
        if (hw.LastProbeUtc is null)
            return Lang.T("hardware_detected_not_measured");
        if (HardwareBenchState.IsGemmaBenchPending(hw))
            return Lang.T("hardware_tier_label_measuring");
        if (HardwareGpuTier.IsLocalAiNotMeasured(hw))
            return Lang.T("hardware_tier_label_local_ai_not_measured");

        string tier = HardwareGpuTier.Normalize(
            RuntimeProfileResolver.GetEffectiveTier(config));
        if (tier == "unknown")
            return Lang.T("hardware_tier_label_measuring");
        return Lang.T(HardwareGpuTier.LabelLangKey(tier));
    }

    /// <summary>
    /// Passes straight through to HardwareGpuTier, so both display paths read tier policy from one
    /// source.
    /// </summary>
    public static string PolicyDetectedTier(SELVILOR.App.Config.HardwareConfig hw)
        => HardwareGpuTier.PolicyDetectedTier(hw);
}
