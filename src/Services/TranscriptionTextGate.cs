namespace SELVILOR.App.Services;

/// <summary>Why transcription text was replaced with an empty result (not a composer error).</summary>
internal enum GateRejectReason
{
    /// <summary>
    /// None is 0, so a default value means no rejection.
    /// </summary>
    None,
    EmptyAudio,
    UnclearRecording,
}

/// <summary>
/// Unclear always carries empty text, and Kept never sets a reject reason.
/// </summary>
internal readonly record struct GateResult(string Text, GateRejectReason RejectReason)
{
    public static GateResult Unclear { get; } = new(string.Empty, GateRejectReason.UnclearRecording);
    public static GateResult Kept(string text) => new(text, GateRejectReason.None);
}
