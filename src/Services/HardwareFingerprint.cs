using System.Management;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace SELVILOR.App.Services;

/// <summary>
/// A hash of this computer's hardware identity (Windows machine GUID, CPU id, main board serial,
/// computer name) that the licence server binds a licence to beside the machine id. It stays the
/// same when the app's data folder is deleted, unlike the machine id file.
/// </summary>
public static class HardwareFingerprint
{
    private static readonly Lazy<string> Cached = new(ComputeOnce);

    /// <summary>Lowercase hex SHA-256; computed once per process, because WMI queries are slow.</summary>
    public static string Compute() => Cached.Value;

    private static string ComputeOnce()
    {
        // A part that cannot be read (no registry value, no WMI under Mono) counts as empty, so
        // the fingerprint still comes from the parts that can.
        var parts = string.Join("|",
            ReadMachineGuid() ?? "",
            ReadWmi("Win32_Processor", "ProcessorId") ?? "",
            ReadWmi("Win32_BaseBoard", "SerialNumber") ?? "",
            Environment.MachineName.ToUpperInvariant());
        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(parts));
        return string.Concat(hash.Select(b => b.ToString("x2")));
    }

    private static string? ReadMachineGuid()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid") as string;
        }
        catch { return null; }
    }

    /// <summary>The first non-blank value of the property, or null.</summary>
    private static string? ReadWmi(string wmiClass, string property)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher($"SELECT {property} FROM {wmiClass}");
            foreach (ManagementBaseObject obj in searcher.Get())
            {
                using (obj)
                {
                    var value = obj[property]?.ToString()?.Trim();
                    if (!string.IsNullOrEmpty(value))
                        return value;
                }
            }
        }
        catch (Exception ex)
        {
            AppLogger.Warn($"Hardware fingerprint: {wmiClass} not readable ({ex.GetType().Name}).");
        }

        return null;
    }
}
