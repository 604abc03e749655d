namespace SELVILOR.App.Core;

/// <summary>Rules for press-to-record start.</summary>
internal static class RecordingStartRules
{
    /// <summary>Second press inside this window while the first session has not started is treated as accidental.</summary>
    private static readonly TimeSpan AccidentalPressWindow = TimeSpan.FromMilliseconds(600);

    /// <summary>Maximum wait for the microphone signal before starting transcription anyway.</summary>
    private static readonly TimeSpan MaxWaitForSignal = TimeSpan.FromMilliseconds(700);

    /// <summary>
    /// Example: a second press 400 ms after the mic opened counts as accidental; one at 600 ms does
    /// not.
    /// </summary>
    public static bool IsAccidentalSecondPress(TimeSpan sinceMicOpened) =>
        sinceMicOpened < AccidentalPressWindow;

    /// <summary>
    /// Example: at 250 ms since the mic opened the wait left is 450 ms; at 700 ms or later it is
    /// zero, never negative.
    /// </summary>
    public static TimeSpan RemainingWaitForSignal(TimeSpan sinceMicOpened)
    {
        if (sinceMicOpened >= MaxWaitForSignal)
        {
            return TimeSpan.Zero;
        }

        return MaxWaitForSignal - sinceMicOpened;
    }
}
