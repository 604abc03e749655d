using System.Runtime.InteropServices;

namespace SELVILOR.App.Services;

/// <summary>Whether the user is at the keyboard, so a background restart (an update) would not interrupt them.</summary>
internal static class UserActivity
{
    /// <summary>How long keyboard and mouse must have been untouched before a restart may happen.</summary>
    private static readonly TimeSpan MinInputIdle = TimeSpan.FromMinutes(2);

    [StructLayout(LayoutKind.Sequential)]
    private struct LastInputInfo
    {
        public uint cbSize;
        public uint dwTime;
    }

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LastInputInfo plii);

    /// <summary>
    /// True once there has been no keyboard or mouse input for two minutes. When the last input time
    /// cannot be read the answer is false: no restart without knowing the user is away.
    /// </summary>
    public static bool AllowsBackgroundRestart()
    {
        try
        {
            var info = new LastInputInfo { cbSize = (uint)Marshal.SizeOf<LastInputInfo>() };
            if (!GetLastInputInfo(ref info))
                return false;
            // Both are milliseconds since boot on the same 32-bit clock; unsigned subtraction
            // stays right when the tick count wraps around after 49.7 days.
            var idleMs = unchecked((uint)Environment.TickCount - info.dwTime);
            return idleMs >= MinInputIdle.TotalMilliseconds;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return false;
        }
    }
}
