/*
 * Builds an NAudio wave-in device for 16-bit mono capture at the configured sample rate in 25 ms
 * buffers, optionally bound to a numbered input device.
 */
using NAudio.Wave;
using SELVILOR.App.Config;

namespace SELVILOR.App.Audio;

internal static class AudioCapture
{
    public static WaveInEvent CreateWaveIn(AppConfig config)
    {
        var waveIn = new WaveInEvent
        {
            WaveFormat = new WaveFormat(config.Audio.SampleRate, 16, 1),
            BufferMilliseconds = 25,
        };

        // An id of "default" in any letter case, or any id that is not an integer, leaves the
        // device number at its default.
        if (!string.Equals(config.Audio.DeviceId, "default", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(config.Audio.DeviceId, out var deviceNumber))
        {
            waveIn.DeviceNumber = deviceNumber;
        }

        return waveIn;
    }
}
