namespace SELVILOR.App.Audio;

/// <summary>Pure math behind the mic-start latency measurement.</summary>
internal static class MicStartLatency
{
    // |s| > 2: above the faintest dither, below any speech.
    private const int SignalThreshold = 2;

    /// <summary>Byte offset of the first sample louder than the dither floor, or -1 for a silent buffer.</summary>
    public static int FirstSignalByte(byte[] buffer, int bytesRecorded)
    {
        // Two-byte little-endian samples are read; a trailing odd byte is ignored.
        for (var i = 0; i + 1 < bytesRecorded; i += 2)
        {
            var sample = (short)(buffer[i] | (buffer[i + 1] << 8));
            if (Math.Abs((int)sample) > SignalThreshold)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>Capture latency for the first non-silent sample, given the buffer end time.</summary>
    public static TimeSpan SinceHotkey(
        TimeSpan elapsedAtBufferEnd,
        int bytesRecorded,
        int firstSignalByte,
        int bytesPerSecond)
    {
        // Example: at 32000 bytes/s, an 800-byte buffer with signal at byte 320 leaves 480 bytes =
        // 15 ms. At 120 ms elapsed, the result is 105 ms.
        var bytesAfterFirst = bytesRecorded - firstSignalByte;
        return elapsedAtBufferEnd - TimeSpan.FromSeconds(bytesAfterFirst / (double)bytesPerSecond);
    }
}
