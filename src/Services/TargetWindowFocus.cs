using SELVILOR.App.Hotkeys;

namespace SELVILOR.App.Services;

/// <summary>
/// The window a dictation pastes into: taken when the recording starts (or a redo is armed),
/// brought back to the front before each paste, and dropped when the session ends. A window of
/// this process (overlay, result panel) is never a target.
/// </summary>
internal static class TargetWindowFocus
{
    private static readonly object Gate = new();
    private static readonly uint OwnProcessId = (uint)Process.GetCurrentProcess().Id;
    private static IntPtr s_target;

    /// <summary>
    /// Takes the window in front as the target. When that is one of our own windows there is no
    /// target, and the paste goes to whatever window is in front at that time.
    /// </summary>
    public static void Capture()
    {
        var hwnd = NativeMethods.GetForegroundWindow();
        var external = IsExternal(hwnd);
        lock (Gate)
            s_target = external ? hwnd : IntPtr.Zero;
        AppLogger.Info($"Paste target captured: 0x{hwnd.ToInt64():X}{(external ? "" : " (not external — none)")}");
    }

    /// <summary>Takes the window in front only when it belongs to another program; otherwise the earlier target stays.</summary>
    public static void CaptureIfExternal()
    {
        var hwnd = NativeMethods.GetForegroundWindow();
        if (!IsExternal(hwnd))
            return;
        lock (Gate)
            s_target = hwnd;
        AppLogger.Info($"Paste target captured: 0x{hwnd.ToInt64():X}");
    }

    public static void Clear()
    {
        lock (Gate)
            s_target = IntPtr.Zero;
    }

    /// <summary>
    /// Brings the target back to the front. False when there is no target, it has been closed, or
    /// Windows refused; the paste then goes to the window in front.
    /// </summary>
    public static bool TryRestore()
    {
        IntPtr target;
        lock (Gate)
            target = s_target;
        if (target == IntPtr.Zero || !NativeMethods.IsWindow(target))
            return false;
        if (NativeMethods.GetForegroundWindow() == target)
            return true;
        return NativeMethods.SetForegroundWindow(target);
    }

    private static bool IsExternal(IntPtr hwnd)
    {
        if (hwnd == IntPtr.Zero)
            return false;
        NativeMethods.GetWindowThreadProcessId(hwnd, out var processId);
        return processId != 0 && processId != OwnProcessId;
    }
}
