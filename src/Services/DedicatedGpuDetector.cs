/*
 * Detects whether the machine has a discrete graphics adapter. It queries WMI's
 * Win32_VideoController and returns true at the first adapter whose name or vendor string matches
 * a discrete pattern. Matching is done by case-insensitive substring tests in IsDedicatedAdapter,
 * which IsDedicatedByName also offers for a name with no vendor. Any WMI failure is logged and
 * treated as no dedicated GPU.
 */
using System;
using System.Management;

namespace SELVILOR.App.Services;

/// <summary>Detects a discrete GPU (NVIDIA / AMD RX) via Win32_VideoController. Integrated Radeon / Intel stay off-list.</summary>
internal static class DedicatedGpuDetector
{
    public static bool HasDedicatedNvidiaOrAmd()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT Name, AdapterCompatibility, VideoProcessor FROM Win32_VideoController");
            using var results = searcher.Get();
            foreach (ManagementBaseObject obj in results)
            {
                // Each returned WMI object is disposed inside the loop, including when the loop
                // returns early.
                using (obj)
                {
                    // Missing properties become empty strings, so the matcher never receives null.
                    var name = obj["Name"]?.ToString() ?? "";
                    var vendor = obj["AdapterCompatibility"]?.ToString() ?? "";
                    if (IsDedicatedAdapter(name, vendor))
                        return true;
                }
            }
        }
        catch (Exception ex)
        {
            // On a failed query only the message is logged, and the method falls through to false.
            AppLogger.Warn("Dedicated GPU WMI probe: " + ex.Message);
        }

        return false;
    }

    /// <summary>Checks an adapter name without vendor information.</summary>
    public static bool IsDedicatedByName(string name) => IsDedicatedAdapter(name, string.Empty);

    private static bool IsDedicatedAdapter(string name, string vendor)
    {
        // A blank name returns false even when the vendor string would match.
        if (string.IsNullOrWhiteSpace(name))
            return false;
        // Basic display, remote-session and virtual adapters are rejected before any vendor test.
        if (name.Contains("Microsoft Basic", StringComparison.OrdinalIgnoreCase) ||
            name.Contains("Remote", StringComparison.OrdinalIgnoreCase) ||
            name.Contains("Virtual", StringComparison.OrdinalIgnoreCase))
            return false;

        var n = name;
        var v = vendor;
        // The first vendor is accepted on a match in either the name or the vendor string, with no
        // further test of the model name.
        if (Contains(n, "NVIDIA") || Contains(v, "NVIDIA"))
            return !Contains(n, "Virtual");

        // The second vendor is recognized by name or by vendor string, but acceptance below
        // depends only on the name.
        var isAmd = Contains(n, "AMD") || Contains(n, "Radeon") ||
                    Contains(v, "Advanced Micro Devices") || Contains(v, "AMD");
        if (!isAmd)
            return false;

        // Integrated iGPU names: "AMD Radeon(TM) Graphics", "Radeon Graphics", etc. — not discrete.
        if (Contains(n, "Radeon(TM) Graphics") || Contains(n, "Radeon Graphics"))
        {
            // A generic integrated-style name passes only when it also carries a discrete series
            // marker; a bare "Radeon Graphics" returns false.
            if (Contains(n, " RX ") || Contains(n, "Radeon RX") || Contains(n, "Radeon Pro"))
                return true;
            return false;
        }

        // Outside the generic case, only the series markers qualify, so a matching vendor with an
        // unmarked model name returns false.
        if (Contains(n, " RX ") || Contains(n, "Radeon RX") || Contains(n, "Radeon Pro"))
            return true;

        return false;
    }

    /// <summary>
    /// Uses an ordinal comparison that ignores case, regardless of culture.
    /// </summary>
    private static bool Contains(string haystack, string needle) =>
        haystack.Contains(needle, StringComparison.OrdinalIgnoreCase);
}
