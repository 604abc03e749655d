/*
 * Gives the machine one id, cached in memory and kept in a file under user data, built from the
 * Windows MachineGuid or, if that can't be read, a random GUID.
 */
using Microsoft.Win32;
using SELVILOR.App.Config;

namespace SELVILOR.App.Services;

public static class MachineIdProvider
{
    private static string? _cached;
    private static readonly object Gate = new();

    public static string GetOrCreate()
    {
        // The licence check and the background legal sync ask at the same time on a first start;
        // one of them creates the file.
        lock (Gate)
            return GetOrCreateCore();
    }

    private static string GetOrCreateCore()
    {
        if (!string.IsNullOrWhiteSpace(_cached)) return _cached!;

        var path = Path.Combine(AppPaths.UserData, "machine-id.txt");
        if (File.Exists(path))
        {
            _cached = File.ReadAllText(path).Trim();
            // A stored id shorter than 8 characters after trimming is ignored and a new one is
            // written over the file.
            if (_cached.Length >= 8) return _cached!;
        }

        // The N format is 32 hex digits without dashes, so a random id becomes "vf-" plus 32 hex
        // characters; a MachineGuid is used as read, then lower-cased.
        var raw = TryReadMachineGuid() ?? Guid.NewGuid().ToString("N");
        _cached = ("vf-" + raw).ToLowerInvariant();
        Directory.CreateDirectory(AppPaths.UserData);
        File.WriteAllText(path, _cached);
        return _cached!;
    }

    private static string? TryReadMachineGuid()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid") as string;
        }
        catch { return null; }
    }
}
