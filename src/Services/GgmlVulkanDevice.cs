/*
 * Finds the Vulkan index of a dedicated GPU by running llama-server --list-devices once and
 * parsing its output, then pins launched processes to that index through GGML_VK_VISIBLE_DEVICES.
 * The lookup is lazy and cached under a lock. The first reader of DedicatedIndex pays for the tool
 * run, and every later reader gets the same answer, including a cached null. ApplyToProcess must
 * be called on a ProcessStartInfo before that process starts, because environment variables only
 * take effect at start.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace SELVILOR.App.Services;

/// <summary>
/// Felfedezi, melyik Vulkan-eszköz a DEDIKÁLT GPU (NVIDIA/AMD) — az integrált
/// (Intel UHD) nélküli indexet adja, hogy GGML_VK_VISIBLE_DEVICES-szal rögzíthessük.
/// Alapértelmezésben a llama.cpp mindegyiket látja, és rossz sorrendben az iGPU-n fut
/// (lassabb) vagy hibázik; a rögzítés megoldja a GPU-kiválasztást.
/// </summary>
public static class GgmlVulkanDevice
{
    /// <summary>
    /// Gate guards both fields; _resolved is kept apart from _dedicatedIndex so that a computed
    /// null is not mistaken for "not yet resolved".
    /// </summary>
    private static readonly object Gate = new();
    private static bool _resolved;
    private static int? _dedicatedIndex;

    // llama.cpp: "Vulkan1: NVIDIA GeForce RTX 3050 (4096 MiB, ...) | ..."
    private static readonly Regex DeviceLine =
        new(@"Vulkan(\d+):\s*(.+?)\s*\(", RegexOptions.Compiled);

    /// <summary>Dedikált GPU indexe, vagy null ha nem detektálható (ekkor nem rögzítünk).</summary>
    public static int? DedicatedIndex
    {
        get
        {
            // The lock is held across the tool run, so concurrent first callers wait, up to the
            // 15-second timeout, instead of each launching the tool.
            lock (Gate)
            {
                if (!_resolved)
                {
                    _dedicatedIndex = ResolveDedicatedIndex();
                    _resolved = true;
                }
                return _dedicatedIndex;
            }
        }
    }

    /// <summary>useGpu esetén GGML_VK_VISIBLE_DEVICES-ra a dedikált indexet állítja.</summary>
    public static void ApplyToProcess(ProcessStartInfo psi, bool useGpu)
    {
        // With no GPU use, or with a null index, the child keeps whatever device list it inherits.
        if (!useGpu)
            return;
        if (DedicatedIndex is { } idx)
            psi.EnvironmentVariables["GGML_VK_VISIBLE_DEVICES"] =
                idx.ToString(CultureInfo.InvariantCulture);
    }

    private static int? ResolveDedicatedIndex()
    {
        try
        {
            // A missing executable yields null, and since _resolved is still set, an engine
            // installed later is not detected for the rest of this process's life.
            var serverExe = Path.Combine(LocalLlmBootstrap.EnginesDir, "llama-server.exe");
            if (!File.Exists(serverExe))
                return null;

            var psi = new ProcessStartInfo
            {
                FileName = serverExe,
                Arguments = "--list-devices",
                WorkingDirectory = LocalLlmBootstrap.EnginesDir,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };

            using (NativeErrorMode.SuppressCriticalErrorDialogs())
            using (var p = Process.Start(psi))
            {
                if (p == null)
                    return null;

                ChildProcessJob.TryAssign(p, "llama-server --list-devices");
                // Both streams are drained asynchronously before waiting, so a full pipe buffer
                // cannot stall the child while WaitForExit blocks.
                var stdoutTask = p.StandardOutput.ReadToEndAsync();
                var stderrTask = p.StandardError.ReadToEndAsync();
                // After 15000 ms the whole process tree is killed and no index is pinned.
                if (!p.WaitForExit(15000))
                {
                    try { p.Kill(true); } catch { }
                    return null;
                }

                // Stdout and stderr are parsed together so the device list is found whichever
                // stream carries it.
                var combined = stdoutTask.GetAwaiter().GetResult()
                               + "\n" + stderrTask.GetAwaiter().GetResult();
                var idx = ParseDedicatedIndex(combined);
                AppLogger.Info(idx.HasValue
                    ? $"ggml-vulkan: dedikált eszközre rögzítve (Vulkan{idx.Value})"
                    : "ggml-vulkan: nincs dedikált GPU az eszközök között — alapértelmezett sorrend");
                return idx;
            }
        }
        catch (Exception ex)
        {
            AppLogger.Warn("ggml-vulkan eszköz-lekérdezés hiba: " + ex.Message);
            return null;
        }
    }

    private static int? ParseDedicatedIndex(string listDevicesOutput)
    {
        // For a line like "Vulkan1: Some GPU (4096 MiB, ...)", group 1 is "1" and group 2 is the
        // name up to the first "(". Devices are checked in output order and the first name the
        // detector accepts wins, so an integrated Vulkan0 followed by a dedicated Vulkan1 gives 1.
        foreach (Match m in DeviceLine.Matches(listDevicesOutput))
        {
            // Digit runs too large for an int are skipped rather than thrown.
            if (!int.TryParse(m.Groups[1].Value, out var idx))
                continue;
            var name = m.Groups[2].Value.Trim();
            if (DedicatedGpuDetector.IsDedicatedByName(name))
                return idx;
        }

        return null;
    }
}
