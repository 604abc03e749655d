/*
 * Turns raw 0..1 peaks into overlay fill values: a gain and a gentle curve lift quiet input, and
 * smoothing rises fast and falls slowly.
 */
namespace SELVILOR.App.Audio;

/// <summary>
/// Raw peak → overlay fill (0..1).
/// </summary>
internal static class AudioDisplayLevel
{
    public static float MapPeakForDisplay(float rawPeak01)
    {
        var peak = Math.Clamp(rawPeak01, 0f, 1f);
        // Example: a peak of 0.2 gains to 0.65, and 0.65^0.84 gives about 0.70; any peak from
        // about 0.31 upward fills the bar completely.
        var gained = Math.Min(1f, peak * 3.25f);
        return Math.Min(1f, MathF.Pow(gained, 0.84f));
    }

    public static float Smooth(float previous, float incoming)
    {
        previous = Math.Clamp(previous, 0f, 1f);
        incoming = Math.Clamp(incoming, 0f, 1f);
        var attack = incoming >= previous ? 0.92f : 0.44f;
        return previous + (incoming - previous) * attack;
    }
}
