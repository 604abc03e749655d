using NAudio.Wave;

namespace SELVILOR.App.Services;

/// <summary>Level measurements on a WAV file (16-bit PCM or float), all channels together.</summary>
internal static class AudioWavAnalyzer
{
    /// <summary>
    /// Peak and RMS (both 0..1 of full scale) of the samples between <paramref name="fromMs"/> and
    /// <paramref name="toMs"/>, clamped to the file. An empty window gives (0, 0).
    /// </summary>
    public static (float Peak, float Rms) MeasureWindow(string wavPath, long fromMs, long toMs)
    {
        using var reader = new WaveFileReader(wavPath);
        var format = reader.WaveFormat;
        long totalFrames = reader.Length / format.BlockAlign;
        long startFrame = Math.Clamp(fromMs * format.SampleRate / 1000, 0, totalFrames);
        long endFrame = Math.Clamp(toMs * format.SampleRate / 1000, startFrame, totalFrames);
        if (endFrame <= startFrame)
            return (0f, 0f);

        reader.Position = startFrame * format.BlockAlign;
        var samples = reader.ToSampleProvider();
        long remaining = (endFrame - startFrame) * format.Channels;
        var buffer = new float[Math.Min(remaining, format.SampleRate * format.Channels)];
        float peak = 0f;
        double sumSquares = 0;
        long count = 0;
        while (remaining > 0)
        {
            int read = samples.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
            if (read <= 0)
                break;
            for (int i = 0; i < read; i++)
            {
                var abs = Math.Abs(buffer[i]);
                if (abs > peak)
                    peak = abs;
                sumSquares += buffer[i] * buffer[i];
            }

            count += read;
            remaining -= read;
        }

        return count == 0 ? (0f, 0f) : (peak, (float)Math.Sqrt(sumSquares / count));
    }
}
