using System.IO;
using System.Text.Json;

namespace SELVILOR.App.Services;

/// <summary>
/// Learns how long each processing phase takes on this PC and turns timing events into an up-front
/// progress estimate. Seeded by fixed per-phase ratios and refined by an EWMA of the measured
/// per-audio-second time, persisted locally for the next startup.
///
/// Semantics:
/// - Per-phase sample = measured_seconds / max(audio_seconds, 0.5).
/// - Estimate for a recording = fixed overhead + sum over phases of (learned_ratio * audio_seconds),
///   floored at <see cref="MinTotalSec"/>.
/// - Stats live in processing-stats.json under <see cref="AppPaths.DataRoot"/>.
/// </summary>
public static class ProcessingEtaEstimator
{
    // Recency-weighted average: new samples matter, one odd run doesn't dominate.
    private const double Alpha = 0.3;

    // Fixed cost per processing request on top of the audio-scaled part.
    private const double FixedOverheadSec = 1.5;

    // Lower bound for the estimate.
    private const double MinTotalSec = 1.5;

    /// <summary>
    /// Gate guards _state for lazy load, update and save. Save is called while holding the lock, so
    /// the file write is serialised as well.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly string FilePath = Path.Combine(
        AppPaths.DataRoot, "processing-stats.json");

    private static Dictionary<string, Bucket>? _state;

    /// <summary>Predicted wall time for a recording of <paramref name="audioSeconds"/> run through
    /// <paramref name="phases"/>. Never below <see cref="MinTotalSec"/>.</summary>
    public static double PredictSeconds(IReadOnlyList<ProcessingPhaseKind> phases, double audioSeconds)
    {
        // With no phases there is nothing to scale, so only the floor is returned, not the fixed
        // overhead.
        if (phases == null || phases.Count == 0) return MinTotalSec;
        EnsureLoaded();
        // Example: 0.2 s of audio is treated as 0.5 s, so Transcribe at seed 0.6 gives 1.5 + 0.3 =
        // 1.8 s.
        var audio = Math.Max(audioSeconds, 0.5);
        double total;
        lock (Gate)
        {
            total = FixedOverheadSec;
            foreach (var phase in phases) total += RatioOf(phase) * audio;
        }
        return Math.Max(total, MinTotalSec);
    }

    /// <summary>Feed back a measured phase. Ignores degenerate samples.</summary>
    public static void Record(ProcessingPhaseKind phase, double audioSeconds, double durationSeconds)
    {
        // Clips of 0.1 s or less would inflate the per-second ratio, so they are skipped. Zero or
        // negative durations are skipped too.
        if (audioSeconds <= 0.1 || durationSeconds <= 0) return;
        var sample = durationSeconds / Math.Max(audioSeconds, 0.5);
        EnsureLoaded();
        lock (Gate)
        {
            var key = phase.ToString();
            if (!_state!.TryGetValue(key, out var bucket))
            {
                bucket = new Bucket { Ratio = SeedRatio(phase), Samples = 0 };
            }

            // The first sample replaces the seed outright; later ones blend in. Example: ratio 0.6
            // with sample 1.0 gives 0.3·1.0 + 0.7·0.6 = 0.72.
            bucket.Ratio = bucket.Samples == 0 ? sample : Alpha * sample + (1 - Alpha) * bucket.Ratio;
            bucket.Samples++;
            _state[key] = bucket;
            Save();
        }
    }

    private static double RatioOf(ProcessingPhaseKind phase)
    {
        var key = phase.ToString();
        // Buckets with no samples or a non-positive ratio, for example from a hand-edited file,
        // fall back to the seed.
        if (_state!.TryGetValue(key, out var bucket) && bucket.Samples >= 1 && bucket.Ratio > 0)
        {
            return bucket.Ratio;
        }

        return SeedRatio(phase);
    }

    // Fixed per-phase guesses used until a phase has a learned ratio.
    private static double SeedRatio(ProcessingPhaseKind phase) => phase switch
    {
        ProcessingPhaseKind.Transcribe => 0.6,
        ProcessingPhaseKind.RefineLocal => 1.2,
        ProcessingPhaseKind.RefineCloud => 0.5,
        ProcessingPhaseKind.TranslateLocal => 1.2,
        ProcessingPhaseKind.TranslateCloud => 0.5,
        ProcessingPhaseKind.CloudLight => 0.7,
        _ => 0.8,
    };

    private static void EnsureLoaded()
    {
        if (_state != null) return;
        lock (Gate)
        {
            if (_state != null) return;
            try
            {
                if (File.Exists(FilePath))
                {
                    _state = JsonSerializer.Deserialize<Dictionary<string, Bucket>>(
                                 File.ReadAllText(FilePath)) ?? new Dictionary<string, Bucket>();
                }
                else
                {
                    _state = new Dictionary<string, Bucket>();
                }
            }
            catch
            {
                // A corrupt stats file just means starting from the seeds again.
                _state = new Dictionary<string, Bucket>();
            }
        }
    }

    private static void Save()
    {
        try
        {
            Directory.CreateDirectory(AppPaths.DataRoot);
            // Write failures are swallowed. Learning then lasts only for this session, and the
            // pipeline is never interrupted by it.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(_state));
        }
        catch
        {
        }
    }

    public sealed class Bucket
    {
        public double Ratio { get; set; }
        public int Samples { get; set; }
    }
}
