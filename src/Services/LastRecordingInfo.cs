namespace SELVILOR.App.Services;

/// <summary>The kept last recording (see <see cref="LastRecordingStore"/>): its WAV, when it was made and how long it is.</summary>
internal sealed record LastRecordingInfo(string WavPath, DateTimeOffset RecordedAtUtc, double DurationSeconds);
