namespace SELVILOR.App.Core;

/// <summary>The longest recording; SessionManager hands the recorder the same limit in seconds (900).</summary>
public static class RecordingLimits
{
    public const int MaxRecordingMinutes = 15;
}
