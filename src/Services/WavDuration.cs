using NAudio.Wave;

namespace SELVILOR.App.Services;

public static class WavDuration
{
    /// <summary>Length of the WAV from its header, in seconds; 0 when the file can't be read as WAV.</summary>
    public static double Seconds(string wavPath)
    {
        try
        {
            using var reader = new WaveFileReader(wavPath);
            return reader.TotalTime.TotalSeconds;
        }
        catch (Exception ex)
        {
            AppLogger.Warn($"WAV duration unreadable ({wavPath}): {ex.Message}");
            return 0;
        }
    }
}
