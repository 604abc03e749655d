namespace SELVILOR.App.Services;

/// <summary>
/// One segment of whisper-cli's JSON output: its span of the audio in milliseconds, its text
/// (trimmed) and the mean probability of its text tokens (1 when the engine gave none).
/// </summary>
internal sealed record WhisperSegment(long FromMs, long ToMs, string Text, float AvgConfidence);
