/*
 * Maps Whisper profile strings to canonical names and fills in decode defaults. Normalize turns
 * aliases, digits and unknown input into fast, balanced or accurate, treating cloud light as
 * accurate. NormalizeSelection instead keeps cloud light and turns fast and balanced into
 * accurate. CreateShippedLocalPerformance builds an accurate profile with a thread count based on
 * the number of cores, then ApplyDecodeDefaults sets beam size and best-of for the matching
 * profile.
 */
using GarriRa.Prompts;

namespace SELVILOR.App.Config;

public static class WhisperProfileDefaults
{
    public const string Fast = "fast";
    public const string Balanced = "balanced";
    public const string Accurate = "accurate";

    public const string ShippedLocalWhisperProfile = Accurate;

    /// <summary>Alapértelmezett CPU szálak: ~75% (P-core / logikai), felső határ 8.</summary>
    public const int ShippedThreadPercent = 75;

    /// <summary>Felfelé kerekítés az ~75%-hoz + plafon (Fast/Balanced stabilitás).</summary>
    public const int ShippedMaxThreads = 8;

    public const int ShippedProcessors = 2;

    public const int AccurateBeamSize = 8;
    public const int AccurateBestOf = 8;
    public const int BalancedBeamSize = 3;
    public const int BalancedBestOf = 2;

    public const string CloudLight = "cloud_light";

    /// <summary>
    /// A value of zero or less falls back to Environment.ProcessorCount. Examples: 12 cores gives
    /// 9, clamped to 8; 4 cores gives 3; 1 core rounds 0.75 up to 1.
    /// </summary>
    public static int ResolveShippedThreads(int logicalCores = 0)
    {
        int cores = logicalCores > 0 ? logicalCores : Environment.ProcessorCount;
        int target = (int)Math.Ceiling(cores * ShippedThreadPercent / 100.0);
        return Math.Clamp(Math.Max(1, target), 1, ShippedMaxThreads);
    }

    public static AsrPerformanceConfig CreateShippedLocalPerformance(AsrPerformanceConfig source)
    {
        // BeamSize and BestOf start at 0 so ApplyDecodeDefaults sets the accurate values of 8 and
        // 8; only flash attention and no-fallback are copied from the source.
        var perf = new AsrPerformanceConfig
        {
            SpeedProfile = ShippedLocalWhisperProfile,
            Threads = ResolveShippedThreads(),
            ThreadPercent = ShippedThreadPercent,
            Processors = ShippedProcessors,
            BeamSize = 0,
            BestOf = 0,
            FlashAttention = source.FlashAttention,
            NoFallback = source.NoFallback,
            HighProcessPriority = false,
        };
        ApplyDecodeDefaults(perf);
        return perf;
    }

    public static void ApplyAccurateDecodeDefaults(AsrPerformanceConfig perf)
    {
        // Only values of zero or less are replaced, so a beam size or best-of that was set
        // explicitly is kept.
        if (Normalize(perf.SpeedProfile) != Accurate)
        {
            return;
        }

        if (perf.BeamSize <= 0)
        {
            perf.BeamSize = AccurateBeamSize;
        }

        if (perf.BestOf <= 0)
        {
            perf.BestOf = AccurateBestOf;
        }
    }

    public static void ApplyBalancedDecodeDefaults(AsrPerformanceConfig perf)
    {
        if (Normalize(perf.SpeedProfile) != Balanced)
        {
            return;
        }

        if (perf.BeamSize <= 0)
        {
            perf.BeamSize = BalancedBeamSize;
        }

        if (perf.BestOf <= 0)
        {
            perf.BestOf = BalancedBestOf;
        }
    }

    /// <summary>
    /// At most one of these calls changes anything, since a profile normalizes to exactly one name.
    /// </summary>
    public static void ApplyDecodeDefaults(AsrPerformanceConfig perf)
    {
        ApplyAccurateDecodeDefaults(perf);
        ApplyBalancedDecodeDefaults(perf);
    }

    public static bool IsCloudLight(string? profile)
    {
        var p = profile?.Trim().ToLowerInvariant();
        // The match ignores case and surrounding whitespace, and plain "light" also counts.
        return p is CloudLight or "cloudlight" or "cloud-light" or "light";
    }

    /// <summary>Cloud Light skips local Whisper.</summary>
    public static bool SkipsWhisper(string? profile) => IsCloudLight(profile);

    /// <summary>Normalize a selection (Fast/Balanced → Accurate).</summary>
    public static string NormalizeSelection(string? profile)
    {
        if (IsCloudLight(profile))
        {
            return CloudLight;
        }

        var p = profile?.Trim().ToLowerInvariant();
        // Other input goes through Normalize, which returns accurate for anything it does not
        // recognize.
        if (p is Fast or Balanced or "1" or "2")
        {
            return Accurate;
        }

        return Normalize(profile);
    }

    public static string Normalize(string? profile)
    {
        if (IsCloudLight(profile))
        {
            // Here cloud light counts as accurate, unlike in NormalizeSelection.
            return Accurate;
        }

        return profile?.Trim().ToLowerInvariant() switch
        {
            Fast or "1" => Fast,
            Balanced or "2" => Balanced,
            "accurate" or "pontos" or "3" => Accurate,
            "teljes" or "max" or "maximum" => Accurate,
            _ => Accurate,
        };
    }

    /// <summary>
    /// Cloud light, null and unknown profiles all rank 3, the same as accurate.
    /// </summary>
    public static int QualityRank(string? profile) => Normalize(profile) switch
    {
        Fast => 1,
        Balanced => 2,
        _ => 3,
    };

}
