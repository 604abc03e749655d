/*
 * Shortens a float WAV recording by cutting long silences before transcription, and returns a
 * disposable handle that names which file to use. Prepare reads every sample, then
 * FindSpeechSegments marks 20 ms frames as speech by comparing their RMS with a noise floor
 * measured from the recording itself. KeptRanges pads those segments and always keeps the final
 * 1.5 seconds, and BuildTrimmedSamples concatenates the kept ranges into a new WAV. When the input
 * is missing, unreadable, not float, too short, has no speech or would save under 40 ms, the
 * handle points at the original path instead.
 */
using NAudio.Wave;

namespace SELVILOR.App.Services;

internal static class RecordingSilenceTrimmer
{
    /// <summary>
    /// All timing constants are in milliseconds and become 20 ms frame counts by integer division:
    /// HangoverMs gives 6 frames, LookaheadMs 3, MinSpeechRunMs 4 and MinSilenceToCutMs 27 (540
    /// ms).
    /// </summary>
    private const int FrameMs = 20;
    private const int MinSilenceToCutMs = 550;
    private const int SpeechPadMs = 350;
    private const int TailKeepMs = 1500;
    private const int MinSpeechRunMs = 90;
    private const int HangoverMs = 120;
    private const int LookaheadMs = 60;
    /// <summary>
    /// A frame counts as speech when its RMS reaches 3.2 times the noise floor or 0.006, whichever
    /// is higher.
    /// </summary>
    private const float NoiseFloorMultiplier = 3.2f;
    private const float AbsoluteSpeechFloor = 0.006f;
    private const int MinTrimSavingsMs = 40;

    /// <summary>
    /// Every path out of this method, including a caught exception, yields a handle. Callers should
    /// dispose it so that any trimmed temp file is deleted.
    /// </summary>
    public static PreparedTranscriptionAudio Prepare(string sourceWavPath)
    {
        if (string.IsNullOrWhiteSpace(sourceWavPath) || !File.Exists(sourceWavPath))
        {
            return PreparedTranscriptionAudio.UseOriginal(sourceWavPath);
        }

        try
        {
            using var reader = new AudioFileReader(sourceWavPath);
            var format = reader.WaveFormat;
            if (format.Encoding != WaveFormatEncoding.IeeeFloat)
            {
                AppLogger.Warn("VAD trim: unexpected WAV encoding, using original.");
                return PreparedTranscriptionAudio.UseOriginal(sourceWavPath);
            }

            var samples = ReadAllSamples(reader);
            // Fewer samples than a tenth of the sample rate (under 100 ms for mono) are not worth
            // analysing.
            if (samples.Length < format.SampleRate / 10)
            {
                return PreparedTranscriptionAudio.UseOriginal(sourceWavPath);
            }

            var segments = FindSpeechSegments(samples, format.SampleRate);
            if (segments.Count == 0)
            {
                AppLogger.Warn("VAD trim: no speech segments, using original for downstream silence check.");
                return PreparedTranscriptionAudio.UseOriginal(sourceWavPath);
            }

            var trimmed = BuildTrimmedSamples(samples, segments, format.SampleRate);
            // A result shorter than SampleRate / 20 samples is rejected, for example 800 samples
            // at 16 kHz.
            if (trimmed.Length < format.SampleRate / FrameMs)
            {
                AppLogger.Warn("VAD trim: trimmed audio too short, using original.");
                return PreparedTranscriptionAudio.UseOriginal(sourceWavPath);
            }

            var originalMs = (int)Math.Round(1000.0 * samples.Length / format.SampleRate);
            var trimmedMs = (int)Math.Round(1000.0 * trimmed.Length / format.SampleRate);
            // Trimming that would remove under 40 ms keeps the original, which avoids writing a
            // new file for no gain.
            if (originalMs - trimmedMs < MinTrimSavingsMs)
            {
                return PreparedTranscriptionAudio.UseOriginal(sourceWavPath);
            }

            // The temp name comes from the source file name, so two recordings with the same name
            // write to the same trimmed path.
            var trimmedPath = Path.Combine(
                AppPaths.Temp,
                Path.GetFileNameWithoutExtension(sourceWavPath) + "_speech.wav");
            WriteWav(trimmedPath, trimmed, format.SampleRate, format.Channels);

            AppLogger.Info(
                $"VAD trim: {originalMs}ms -> {trimmedMs}ms ({segments.Count} speech block(s)), saved {originalMs - trimmedMs}ms silence");
            return PreparedTranscriptionAudio.UseTrimmed(sourceWavPath, trimmedPath);
        }
        catch (Exception ex)
        {
            AppLogger.Warn("VAD trim failed, using original: " + ex.Message);
            return PreparedTranscriptionAudio.UseOriginal(sourceWavPath);
        }
    }

    /// <summary>
    /// Owns the trimmed temp file, if there is one; PathToUse is the file the transcriber should
    /// read. Dispose deletes only the trimmed file, ignores failures, and never touches the
    /// original.
    /// </summary>
    internal sealed class PreparedTranscriptionAudio : IDisposable
    {
        public string PathToUse { get; private set; } = "";
        private string? _trimmedPath;

        public static PreparedTranscriptionAudio UseOriginal(string path) =>
            new() { PathToUse = path };

        public static PreparedTranscriptionAudio UseTrimmed(string original, string trimmed) =>
            new() { PathToUse = trimmed, _trimmedPath = trimmed };

        public void Dispose()
        {
            if (_trimmedPath is null)
            {
                return;
            }

            try
            {
                File.Delete(_trimmedPath);
            }
            catch
            {
                // best effort
            }

            // Clearing the path makes repeated Dispose calls do nothing.
            _trimmedPath = null;
        }
    }

    private static float[] ReadAllSamples(AudioFileReader reader)
    {
        // A starting capacity of four seconds avoids early regrowth of the list. Reads go through
        // a one-second buffer, and only the count actually read is appended.
        var all = new List<float>(reader.WaveFormat.SampleRate * 4);
        var buffer = new float[reader.WaveFormat.SampleRate];
        int read;
        while ((read = reader.Read(buffer, 0, buffer.Length)) > 0)
        {
            all.AddRange(buffer.AsSpan(0, read));
        }

        return all.ToArray();
    }

    internal static List<(int Start, int End)> FindSpeechSegments(float[] samples, int sampleRate)
    {
        // At 16 kHz a frame is 320 samples. The frame count rounds up, so a partial final frame is
        // still measured, averaged over its shorter length.
        var frameSize = Math.Max(1, sampleRate * FrameMs / 1000);
        var frameCount = (samples.Length + frameSize - 1) / frameSize;
        if (frameCount == 0)
        {
            return [];
        }

        var rms = new float[frameCount];
        for (var f = 0; f < frameCount; f++)
        {
            var start = f * frameSize;
            var end = Math.Min(samples.Length, start + frameSize);
            double sum = 0;
            for (var i = start; i < end; i++)
            {
                sum += samples[i] * samples[i];
            }

            var count = Math.Max(1, end - start);
            rms[f] = (float)Math.Sqrt(sum / count);
        }

        // The noise floor is the RMS value at the 12 % position of the sorted list. For example,
        // 100 frames give index 12, and a floor of 0.003 sets the threshold to 0.0096.
        var sorted = rms.OrderBy(x => x).ToArray();
        var noisePercentile = (int)(sorted.Length * 0.12);
        var noiseFloor = sorted[Math.Clamp(noisePercentile, 0, sorted.Length - 1)];
        var speechThreshold = Math.Max(AbsoluteSpeechFloor, noiseFloor * NoiseFloorMultiplier);

        var speech = new bool[frameCount];
        for (var f = 0; f < frameCount; f++)
        {
            speech[f] = rms[f] >= speechThreshold;
        }

        // Hangover runs before lookahead. Each works from a copy of the flags, so frames it newly
        // sets do not spread any further.
        ApplyHangover(speech, HangoverMs);
        ApplyLookahead(speech, LookaheadMs);

        var minSpeechFrames = Math.Max(1, MinSpeechRunMs / FrameMs);
        var minSilenceFrames = Math.Max(1, MinSilenceToCutMs / FrameMs);

        // Runs separated by fewer than 27 silent frames are joined first, then merged blocks
        // shorter than 4 frames are dropped. Frame runs become inclusive sample ranges; at 320
        // samples per frame, run (2,5) becomes samples 640 to 1919, with the last end clamped to
        // the buffer.
        return MergeRuns(ExtractRuns(speech), minSilenceFrames)
            .Where(r => r.End - r.Start + 1 >= minSpeechFrames)
            .Select(r => (r.Start * frameSize, Math.Min(samples.Length, (r.End + 1) * frameSize) - 1))
            .ToList();
    }

    /// <summary>Extend activity forward so the end of a phrase is not cut (speech-ending bias).</summary>
    internal static void ApplyHangover(bool[] speech, int ms)
    {
        // Each speech frame turns on the 6 frames after it; a lone speech frame at index 10 also
        // marks frames 11 to 16.
        var frames = Math.Max(1, ms / FrameMs);
        var copy = (bool[])speech.Clone();
        for (var i = 0; i < copy.Length; i++)
        {
            if (!copy[i])
            {
                continue;
            }

            for (var j = 1; j <= frames && i + j < speech.Length; j++)
            {
                speech[i + j] = true;
            }
        }
    }

    /// <summary>Light attack bias: mark frames slightly before activity so word onsets are not clipped.</summary>
    internal static void ApplyLookahead(bool[] speech, int ms)
    {
        // Each speech frame marks the 3 frames before it, stopping at index 0.
        var frames = Math.Max(1, ms / FrameMs);
        var copy = (bool[])speech.Clone();
        for (var i = copy.Length - 1; i >= 0; i--)
        {
            if (!copy[i])
            {
                continue;
            }

            for (var j = 1; j <= frames && i - j >= 0; j++)
            {
                speech[i - j] = true;
            }
        }
    }

    /// <summary>
    /// Returns inclusive (Start, End) index pairs for runs of consecutive true flags, and closes a
    /// run that is still open at the end of the array.
    /// </summary>
    private static List<(int Start, int End)> ExtractRuns(bool[] flags)
    {
        var runs = new List<(int Start, int End)>();
        int? runStart = null;
        for (var i = 0; i < flags.Length; i++)
        {
            if (flags[i])
            {
                runStart ??= i;
                continue;
            }

            if (runStart is not null)
            {
                runs.Add((runStart.Value, i - 1));
                runStart = null;
            }
        }

        if (runStart is not null)
        {
            runs.Add((runStart.Value, flags.Length - 1));
        }

        return runs;
    }

    private static List<(int Start, int End)> MergeRuns(
        List<(int Start, int End)> runs,
        int minSilenceFrames)
    {
        if (runs.Count <= 1)
        {
            return runs;
        }

        var merged = new List<(int Start, int End)> { runs[0] };
        for (var i = 1; i < runs.Count; i++)
        {
            var previous = merged[^1];
            // The gap counts the silent frames strictly between two runs; (0,4) and (8,9) give a
            // gap of 3, which gets merged.
            var gap = runs[i].Start - previous.End - 1;
            if (gap < minSilenceFrames)
            {
                merged[^1] = (previous.Start, runs[i].End);
            }
            else
            {
                merged.Add(runs[i]);
            }
        }

        return merged;
    }

    /// <summary>
    /// Runs detection and padding in one step and exposes the resulting kept sample ranges for a
    /// buffer.
    /// </summary>
    internal static List<(int Start, int End)> KeptRanges(float[] samples, int sampleRate) =>
        KeptRanges(samples.Length, FindSpeechSegments(samples, sampleRate), sampleRate);

    private static List<(int Start, int End)> KeptRanges(
        int sampleCount,
        List<(int Start, int End)> segments,
        int sampleRate)
    {
        if (sampleCount == 0)
        {
            return [];
        }

        // Each segment grows by 350 ms on both sides (5600 samples at 16 kHz), clamped to the
        // buffer bounds.
        var pad = sampleRate * SpeechPadMs / 1000;
        var ranges = segments
            .Select(seg => (Math.Max(0, seg.Start - pad), Math.Min(sampleCount - 1, seg.End + pad)))
            .Where(r => r.Item2 >= r.Item1)
            .ToList();

        var tailKeep = sampleRate * TailKeepMs / 1000;
        // The last 1.5 seconds are always added, even with no speech there, so a non-empty buffer
        // never yields an empty result.
        ranges.Add((Math.Max(0, sampleCount - tailKeep), sampleCount - 1));

        var merged = new List<(int Start, int End)>();
        foreach (var range in ranges.OrderBy(r => r.Item1))
        {
            // After sorting by start, ranges that overlap or touch collapse into one, so no sample
            // is copied twice.
            if (merged.Count > 0 && range.Item1 <= merged[^1].End + 1)
            {
                merged[^1] = (merged[^1].Start, Math.Max(merged[^1].End, range.Item2));
            }
            else
            {
                merged.Add(range);
            }
        }

        return merged;
    }

    private static float[] BuildTrimmedSamples(
        float[] samples,
        List<(int Start, int End)> segments,
        int sampleRate)
    {
        var kept = KeptRanges(samples.Length, segments, sampleRate);

        var output = new List<float>();
        foreach (var (start, end) in kept)
        {
            // Ranges are inclusive at both ends, hence the +1 in the length.
            output.AddRange(samples.AsSpan(start, end - start + 1));
        }

        return output.ToArray();
    }

    private static void WriteWav(string path, float[] samples, int sampleRate, int channels)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        // The output keeps the source sample rate and channel count, stored as 32-bit float.
        var format = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, channels);
        using var writer = new WaveFileWriter(path, format);
        var block = new float[samples.Length];
        samples.CopyTo(block, 0);
        writer.WriteSamples(block, 0, block.Length);
    }
}
