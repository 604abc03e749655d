namespace SELVILOR.App.Services;

/// <summary>Durations of one cloud light request, in milliseconds.</summary>
/// <param name="AudioDurationMs">The recording's length; 0 when it could not be measured.</param>
/// <param name="EncodeMs">WAV → MP3.</param>
/// <param name="ApiMs">The server call.</param>
/// <param name="TotalMs">The whole request, encoding and call included.</param>
public sealed record CloudLightTiming(int AudioDurationMs, long EncodeMs, long ApiMs, long TotalMs);

/// <summary>
/// The text the server made of a recording, its timing, and whether the server flagged the answer
/// as possibly cut short.
/// </summary>
public sealed record CloudLightResult(string Text, CloudLightTiming Timing, bool PossiblyIncomplete)
{
    public void Deconstruct(out string text, out CloudLightTiming timing)
    {
        text = Text;
        timing = Timing;
    }
}
