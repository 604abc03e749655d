// STAND-IN for the microphone: NAudio.WinMM's WaveInEvent, which needs winmm.dll (absent under
// Mono). Compiled in its place when not on Windows (SELVILOR.App.csproj). It feeds the WAV file
// named by the environment variable SELVILOR_MIC_WAV, converted to the WaveFormat the caller set
// (through NAudio.Core's readers and sample providers), into DataAvailable: one buffer of
// BufferMilliseconds every BufferMilliseconds, on its own thread, as a capture device does.
// After the file it keeps delivering silence until StopRecording; without the variable it
// delivers silence only (a muted microphone). A variable naming a missing file fails
// StartRecording, as a missing device does. RecordingStopped is raised when capture ends, through
// the SynchronizationContext the object was made on, like the real one.
using System.Threading;
using NAudio.Wave.SampleProviders;

namespace NAudio.Wave;

public class WaveInEvent : IWaveIn
{
    public const string WavVariable = "SELVILOR_MIC_WAV";

    private readonly SynchronizationContext? _syncContext;
    private volatile bool _capturing;
    private volatile bool _stopRequested;

    public WaveInEvent()
    {
        _syncContext = SynchronizationContext.Current;
        WaveFormat = new WaveFormat(8000, 16, 1);
        BufferMilliseconds = 100;
    }

    public event EventHandler<WaveInEventArgs>? DataAvailable;
    public event EventHandler<StoppedEventArgs>? RecordingStopped;

    public int BufferMilliseconds { get; set; }

    /// <summary>Kept for the caller; there is one stand-in device whatever the number.</summary>
    public int DeviceNumber { get; set; }

    public WaveFormat WaveFormat { get; set; }

    public void StartRecording()
    {
        if (_capturing)
            throw new InvalidOperationException("Already recording");

        var audio = LoadSource(WaveFormat);
        _stopRequested = false;
        _capturing = true;
        new Thread(() => Capture(audio)) { IsBackground = true, Name = "WaveInEvent stand-in" }.Start();
    }

    public void StopRecording() => _stopRequested = true;

    public void Dispose()
    {
        if (_capturing)
            StopRecording();
    }

    private void Capture(byte[] audio)
    {
        Exception? error = null;
        try
        {
            var bytesPerBuffer = WaveFormat.ConvertLatencyToByteSize(BufferMilliseconds);
            var buffer = new byte[bytesPerBuffer];
            var clock = Stopwatch.StartNew();
            var position = 0;
            for (long sent = 0; ; sent++)
            {
                // Buffer n is due when n+1 buffer lengths have passed, so the pace does not drift.
                var wait = (sent + 1) * BufferMilliseconds - clock.ElapsedMilliseconds;
                if (wait > 0)
                    Thread.Sleep((int)wait);
                if (_stopRequested)
                    break;

                var fromFile = Math.Max(0, Math.Min(bytesPerBuffer, audio.Length - position));
                Buffer.BlockCopy(audio, position, buffer, 0, fromFile);
                Array.Clear(buffer, fromFile, bytesPerBuffer - fromFile);
                position += fromFile;
                DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, bytesPerBuffer));
            }
        }
        catch (Exception ex)
        {
            error = ex;
        }
        finally
        {
            _capturing = false;
        }

        var handler = RecordingStopped;
        if (handler is null)
            return;
        if (_syncContext is null)
            handler(this, new StoppedEventArgs(error));
        else
            _syncContext.Post(_ => handler(this, new StoppedEventArgs(error)), null);
    }

    /// <summary>The file's audio in the device format: channels mixed or split, resampled, then 16-bit or float.</summary>
    private static byte[] LoadSource(WaveFormat target)
    {
        var path = Environment.GetEnvironmentVariable(WavVariable);
        if (string.IsNullOrWhiteSpace(path))
            return Array.Empty<byte>();
        if (!File.Exists(path))
            throw new FileNotFoundException($"{WavVariable} names a file that does not exist", path);

        using var reader = new WaveFileReader(path);
        ISampleProvider samples = reader.ToSampleProvider();
        var channels = samples.WaveFormat.Channels;
        if (channels != target.Channels)
        {
            samples = (channels, target.Channels) switch
            {
                (2, 1) => new StereoToMonoSampleProvider(samples),
                (1, 2) => new MonoToStereoSampleProvider(samples),
                _ => throw new NotSupportedException($"Microphone stand-in: {channels} → {target.Channels} channels"),
            };
        }

        if (samples.WaveFormat.SampleRate != target.SampleRate)
            samples = new WdlResamplingSampleProvider(samples, target.SampleRate);

        IWaveProvider output = target.Encoding == WaveFormatEncoding.IeeeFloat
            ? new SampleToWaveProvider(samples)
            : target.BitsPerSample == 16
                ? new SampleToWaveProvider16(samples)
                : throw new NotSupportedException($"Microphone stand-in: {target.BitsPerSample}-bit {target.Encoding}");

        using var bytes = new MemoryStream();
        var chunk = new byte[output.WaveFormat.AverageBytesPerSecond];
        int read;
        while ((read = output.Read(chunk, 0, chunk.Length)) > 0)
            bytes.Write(chunk, 0, read);
        return bytes.ToArray();
    }
}
