/*
 * Records microphone audio into a RAM buffer, one session at a time, and writes it to a WAV in the
 * temp folder only when flushed or stopped. Start ends any earlier session, opens the device and
 * hooks its callbacks. Each callback appends bytes under a lock, reports the first-signal latency
 * once, publishes a smoothed display level and raises the max-duration event once. StopCaptureOnly
 * followed by FlushToDiskAsync ends capture quickly and leaves the file write to a pool thread.
 * Stop does both in one call, StopAndDiscard deletes the file instead, and Dispose calls Stop.
 */
using System.Diagnostics;
using NAudio.Wave;
namespace SELVILOR.App.Audio;

public sealed class AudioRecorder : IDisposable
{
    /// <summary>
    /// Guards _buffer, because the capture callback and the Task.Run flush can touch it from
    /// threads other than the one calling Start and Stop.
    /// </summary>
    private readonly object _bufferLock = new();

    private WaveInEvent? _waveIn;
    private string? _outputPath;
    private MemoryStream? _buffer;
    private WaveFormat? _waveFormat;
    /// <summary>
    /// Last published level, fed back into Smooth on each buffer; Start resets it to 0.
    /// </summary>
    private float _smoothedLevel;
    private int? _maxDurationSeconds;
    /// <summary>
    /// Counts bytes captured since Start; elapsed time is derived from it and the format's bytes
    /// per second.
    /// </summary>
    private int _bytesRecorded;
    private bool _maxDurationSignaled;
    /// <summary>
    /// Set by Start and cleared once the first signal is reported, so the latency is logged at most
    /// once per session.
    /// </summary>
    private long? _hotkeyTimestamp;
    private string? _sessionId;

    /// <summary>
    /// Turns false as soon as capture stops, even while audio is still waiting in RAM to be
    /// flushed.
    /// </summary>
    public bool IsRecording => _waveIn is not null;
    public string? CurrentPath => _outputPath;

    public event Action<float>? AudioLevelChanged;
    public event Action<string>? FirstSignal;
    public event Action? MaxDurationReached;

    /// <param name="hotkeyTimestamp">Stamp captured at the hotkey press, aligned to <see cref="Stopwatch.GetTimestamp"/>.</param>
    public void Start(Config.AppConfig config, string sessionId, int? maxDurationSeconds, long hotkeyTimestamp)
    {
        // Stop writes and releases any earlier session before its fields are overwritten, so a
        // restart does not lose the previous recording.
        Stop();

        _sessionId = sessionId;
        _hotkeyTimestamp = hotkeyTimestamp;
        _maxDurationSeconds = maxDurationSeconds;
        _bytesRecorded = 0;
        _maxDurationSignaled = false;

        Directory.CreateDirectory(AppPaths.Temp);
        // The file name comes only from the session id, so reusing an id makes a later flush
        // overwrite the same file.
        _outputPath = Path.Combine(AppPaths.Temp, $"session_{sessionId}.wav");
        _waveIn = AudioCapture.CreateWaveIn(config);
        _waveFormat = _waveIn.WaveFormat;
        _smoothedLevel = 0f;

        lock (_bufferLock)
        {
            _buffer = new MemoryStream();
        }

        // Handlers are attached before StartRecording so the first buffer is not missed.
        _waveIn.DataAvailable += OnDataAvailable;
        _waveIn.RecordingStopped += OnRecordingStopped;
        _waveIn.StartRecording();
        AppLogger.Info($"Recording started (RAM buffer): {_outputPath}");
    }

    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        lock (_bufferLock)
        {
            _buffer?.Write(e.Buffer, 0, e.BytesRecorded);
        }

        _bytesRecorded += e.BytesRecorded;

        ReportFirstSignal(e);

        var rawPeak = ComputeRawPeakLevel(e.Buffer, e.BytesRecorded);
        var target = AudioDisplayLevel.MapPeakForDisplay(rawPeak);
        _smoothedLevel = AudioDisplayLevel.Smooth(_smoothedLevel, target);
        AudioLevelChanged?.Invoke(_smoothedLevel);

        // A null or non-positive limit disables this check. Example: 16 kHz 16-bit mono gives
        // 32000 bytes per second, so a 60 second limit fires once 1,920,000 bytes have been
        // captured.
        if (_maxDurationSeconds is > 0 && !_maxDurationSignaled)
        {
            var waveFormat = _waveFormat;
            if (waveFormat is not null)
            {
                var bytesPerSecond = waveFormat.AverageBytesPerSecond;
                if (bytesPerSecond > 0)
                {
                    var elapsedSeconds = (double)_bytesRecorded / bytesPerSecond;
                    if (elapsedSeconds >= _maxDurationSeconds.Value)
                    {
                        _maxDurationSignaled = true;
                        MaxDurationReached?.Invoke();
                    }
                }
            }
        }
    }

    /// <summary>Reports the first non-silent sample after the hotkey press, measured from
    /// <see cref="_hotkeyTimestamp"/>.</summary>
    private void ReportFirstSignal(WaveInEventArgs e)
    {
        // Returns at once after the first report has cleared the timestamp, and when Start has not
        // set a format.
        if (_hotkeyTimestamp is not { } hotkey || _waveFormat is not { } waveFormat)
        {
            return;
        }

        var firstSignalByte = MicStartLatency.FirstSignalByte(e.Buffer, e.BytesRecorded);
        if (firstSignalByte < 0)
        {
            return;
        }

        // Cleared before the report so later buffers skip the scan.
        _hotkeyTimestamp = null;
        // The elapsed time read in the callback counts as the buffer end, and the audio after the
        // first loud sample is subtracted from it.
        var sinceHotkey = MicStartLatency.SinceHotkey(
            Stopwatch.GetElapsedTime(hotkey),
            e.BytesRecorded,
            firstSignalByte,
            waveFormat.AverageBytesPerSecond);
        AppLogger.Info($"Mic first signal: {sinceHotkey.TotalMilliseconds:0} ms after hotkey");

        if (_sessionId is { } sessionId)
        {
            FirstSignal?.Invoke(sessionId);
        }
    }

    /// <summary>
    /// Decodes little-endian signed 16-bit samples, ignores an odd trailing byte and returns the
    /// largest magnitude over 32768, so -32768 gives exactly 1.0.
    /// </summary>
    private static float ComputeRawPeakLevel(byte[] buffer, int bytesRecorded)
    {
        if (bytesRecorded < 2)
        {
            return 0f;
        }

        var maxAmplitude = 0f;
        for (var i = 0; i + 1 < bytesRecorded; i += 2)
        {
            var sample = (short)(buffer[i] | (buffer[i + 1] << 8));
            var amplitude = Math.Abs(sample / 32768f);
            if (amplitude > maxAmplitude)
            {
                maxAmplitude = amplitude;
            }
        }

        return maxAmplitude;
    }

    /// <summary>
    /// Only logs the error; session state is left for Stop or StopAndDiscard to clear.
    /// </summary>
    private void OnRecordingStopped(object? sender, StoppedEventArgs e)
    {
        if (e.Exception is not null)
        {
            AppLogger.Error($"Recording stopped with error: {e.Exception.Message}");
        }
    }

    /// <summary>Stops the capture device; the audio stays in RAM.</summary>
    public void StopCaptureOnly()
    {
        if (_waveIn is null)
        {
            return;
        }

        // The buffer and path stay set, so a later flush or Stop can still write the audio.
        StopCapture();
        AppLogger.Info($"Recording capture stopped (RAM): {_outputPath}");
    }

    /// <summary>Writes the in-RAM buffer to disk off the UI thread, then clears the buffer. A failed
    /// write faults the task and keeps the buffer, which Stop or Dispose writes again.</summary>
    public Task FlushToDiskAsync()
    {
        // Throwing here faults the task and skips DiscardBuffer, so the audio stays in RAM for a
        // later write.
        return Task.Run(() =>
        {
            if (FlushBufferToDisk() is { } error)
                throw error;
            DiscardBuffer();
            AppLogger.Info($"Recording flushed to disk: {_outputPath}");
        });
    }

    public void Stop()
    {
        // Capture stops first so no bytes arrive during the write; the buffer is discarded even
        // when the write fails.
        StopCaptureOnly();
        FlushBufferToDisk();
        DiscardBuffer();
        AppLogger.Info($"Recording stopped: {_outputPath}");
    }

    public void StopAndDiscard()
    {
        // The path is kept before it is cleared so the file can still be deleted below.
        var path = _outputPath;
        // Capture stops without a flush, so the audio in RAM is dropped rather than written.
        if (_waveIn is not null)
        {
            StopCapture();
        }

        DiscardBuffer();
        _outputPath = null;

        if (string.IsNullOrEmpty(path))
        {
            return;
        }

        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }

            AppLogger.Info($"Recording discarded: {path}");
        }
        catch (Exception ex)
        {
            AppLogger.Warn($"Could not delete recording: {ex.Message}");
        }
    }

    /// <summary>
    /// Unhooks and disposes the device; setting it to null turns IsRecording false and makes
    /// repeated calls no-ops.
    /// </summary>
    private void StopCapture()
    {
        if (_waveIn is null)
        {
            return;
        }

        _waveIn.StopRecording();
        _waveIn.DataAvailable -= OnDataAvailable;
        _waveIn.RecordingStopped -= OnRecordingStopped;
        _waveIn.Dispose();
        _waveIn = null;
    }

    private Exception? FlushBufferToDisk()
    {
        byte[]? audioBytes;
        WaveFormat? waveFormat;
        lock (_bufferLock)
        {
            // ToArray copies under the lock, so the slow file write runs outside it and does not
            // block the capture callback.
            audioBytes = _buffer?.ToArray();
            waveFormat = _waveFormat;
        }

        // With no format, Start never ran and nothing is written; with no buffer, it was already
        // flushed or discarded, and the WAV on disk stays. An empty buffer still produces a
        // header-only WAV.
        if (audioBytes is null || waveFormat is null || string.IsNullOrEmpty(_outputPath))
        {
            return null;
        }

        // Write errors are logged and returned, not thrown, so Stop still goes on to discard the
        // buffer.
        try
        {
            // Disposing the writer finalizes the WAV header sizes before the method returns.
            using var writer = new WaveFileWriter(_outputPath, waveFormat);
            if (audioBytes.Length > 0)
            {
                writer.Write(audioBytes, 0, audioBytes.Length);
            }

            return null;
        }
        catch (Exception ex)
        {
            AppLogger.Error($"Could not write recording WAV: {ex.Message}");
            return ex;
        }
    }

    /// <summary>
    /// With _buffer null, later flushes return early and leave any existing WAV as it is.
    /// </summary>
    private void DiscardBuffer()
    {
        lock (_bufferLock)
        {
            _buffer?.Dispose();
            _buffer = null;
        }
    }

    /// <summary>
    /// Dispose writes any buffered audio to disk rather than discarding it.
    /// </summary>
    public void Dispose() => Stop();
}
