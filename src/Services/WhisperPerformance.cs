/*
 * Turns the ASR performance settings into concrete whisper.cpp CPU parameters and applies them to
 * a launch. Resolve is the single source of truth: it picks per-profile defaults for threads,
 * processors, beam size and best-of, while values set explicitly in the config take precedence.
 * AppendToArgs, ApplyProcessEnvironment, ApplyProcessPriority and Describe each call Resolve
 * again, so the command line, the environment and the log all agree on the same numbers.
 */
using System.Diagnostics;
using System.Text;
using SELVILOR.App.Config;

namespace SELVILOR.App.Services;

/// <summary>
/// Whisper.cpp CPU paraméterek abból, amit a beállítások ténylegesen meghatároznak.
/// Nem használunk -ng/-ngl GPU-réteget (CPU-only futtatásnál nem csökkentik a terhelést).
/// </summary>
public static class WhisperPerformance
{
    public sealed record ResolvedPerf(
        int Threads,
        int Processors,
        int BeamSize,
        int BestOf,
        bool FlashAttention,
        bool NoFallback,
        bool HighProcessPriority);

    public static ResolvedPerf Resolve(AsrPerformanceConfig perf)
    {
        // Profiles that skip Whisper get minimal placeholder values instead of going through the
        // switch.
        if (WhisperProfileDefaults.SkipsWhisper(perf.SpeedProfile))
            return new ResolvedPerf(1, 1, 1, 1, false, true, false);

        var profile = WhisperProfileDefaults.Normalize(perf.SpeedProfile);
        // Any normalized name other than accurate or balanced falls through to the last arm, which
        // uses 100% of the cores and single-beam decoding.
        return profile switch
        {
            "accurate" => new ResolvedPerf(
                ResolveThreads(perf, defaultPercent: 65),
                ResolveProcessors(perf, minDefault: 1, maxCap: 2),
                perf.BeamSize > 0 ? perf.BeamSize : 8,
                perf.BestOf > 0 ? perf.BestOf : 8,
                perf.FlashAttention,
                perf.NoFallback,
                HighProcessPriority: false),

            "balanced" => new ResolvedPerf(
                ResolveThreads(perf, defaultPercent: 85),
                ResolveProcessors(perf, minDefault: 2, maxCap: Math.Max(2, Environment.ProcessorCount / 2)),
                perf.BeamSize > 0 ? perf.BeamSize : 3,
                perf.BestOf > 0 ? perf.BestOf : 2,
                perf.FlashAttention,
                perf.NoFallback,
                perf.HighProcessPriority),

            _ => new ResolvedPerf(
                ResolveThreads(perf, defaultPercent: 100),
                ResolveProcessors(perf, minDefault: 2),
                perf.BeamSize > 0 ? perf.BeamSize : 1,
                perf.BestOf > 0 ? perf.BestOf : 1,
                perf.FlashAttention,
                perf.NoFallback,
                perf.HighProcessPriority)
        };
    }

    /// <summary>CPU szálak: ThreadPercent vagy Threads.</summary>
    public static int ResolveThreads(AsrPerformanceConfig perf, int defaultPercent = 100)
    {
        if (perf.Threads > 0)
            return Math.Clamp(perf.Threads, 1, 64);

        var percent = perf.ThreadPercent > 0 ? perf.ThreadPercent : defaultPercent;
        var cores = Environment.ProcessorCount;
        // Example: 8 cores at 85% gives round(6.8) = 7, which is then clamped to between 1 and 8.
        return Math.Clamp(Math.Max(1, (int)Math.Round(cores * (percent / 100.0))), 1, cores);
    }

    /// <summary>
    /// Whisper -p (processors): ThreadPercent vagy Processors.
    /// Accurate max 2; balanced max ~fél magok száma; a többi a magok számáig.
    /// </summary>
    public static int ResolveProcessors(AsrPerformanceConfig perf, int minDefault, int maxCap = 0)
    {
        if (perf.Processors > 0)
            return Math.Clamp(perf.Processors, 1, 64);

        // The default here is always 100%, not the profile's thread percent, so the cap does most
        // of the limiting.
        var percent = perf.ThreadPercent > 0 ? perf.ThreadPercent : 100;
        var cores = Environment.ProcessorCount;
        var cap = maxCap > 0 ? maxCap : cores;
        // Example: balanced on 8 cores with no overrides gives max(2, 8) = 8, capped at max(2, 4)
        // = 4; accurate caps at 2.
        return Math.Clamp(Math.Max(minDefault, (int)Math.Round(cores * (percent / 100.0))), 1, cap);
    }

    public static void AppendToArgs(StringBuilder args, AsrPerformanceConfig perf)
    {
        var p = Resolve(perf);

        // Every fragment ends with a space so that later arguments can be appended directly.
        args.Append($"-t {p.Threads} -p {p.Processors} -bs {p.BeamSize} -bo {p.BestOf} ");
        // An explicit -nfa is emitted when the flag is off, so the decision does not depend on
        // whisper.cpp's own default.
        if (p.FlashAttention)
            args.Append("-fa ");
        else
            args.Append("-nfa ");

        if (p.NoFallback)
            args.Append("-nf ");
    }

    public static void ApplyProcessEnvironment(ProcessStartInfo psi, AsrPerformanceConfig perf)
    {
        var p = Resolve(perf);
        // These match -t, so that OpenMP and ggml thread pools do not exceed the resolved count.
        psi.Environment["OMP_NUM_THREADS"] = p.Threads.ToString();
        psi.Environment["GGML_NUM_THREADS"] = p.Threads.ToString();
    }

    public static void ApplyProcessPriority(Process process, AsrPerformanceConfig perf)
    {
        if (!Resolve(perf).HighProcessPriority)
            return;

        // Setting PriorityClass throws if the process has exited or the change is not permitted;
        // the failure is logged and the launch continues at normal priority.
        try
        {
            process.PriorityClass = ProcessPriorityClass.High;
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Whisper prioritás: " + ex.Message);
        }
    }

    public static string Describe(AsrPerformanceConfig perf)
    {
        var p = Resolve(perf);
        // The raw SpeedProfile string is shown, not the normalized one.
        return $"profil={perf.SpeedProfile}, t={p.Threads}, p={p.Processors}, bs={p.BeamSize}, bo={p.BestOf}";
    }
}
