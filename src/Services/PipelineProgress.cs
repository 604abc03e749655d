using SELVILOR.App.Config;

namespace SELVILOR.App.Services;

/// <summary>
/// Pipeline phases reported through the session's progress. AppHost shows a "phase:&lt;key&gt;"
/// message as the overlay's processing detail, with the key looked up in Lang.
/// </summary>
internal static class PipelineProgress
{
    public const string PhasePrefix = "phase:";

    public static void ReportPhase(IProgress<string>? progress, string overlayKey) =>
        progress?.Report(PhasePrefix + overlayKey);

    /// <summary>The cloud-light step transcribes and translates, or transcribes, in one call.</summary>
    public static string ResolveCloudLightOverlayPhase(ProfileHotkeyBinding profile) =>
        DictationProfile.IsTranslate(profile.Id) ? "overlay_cloud_translation" : "overlay_cloud_light";
}
