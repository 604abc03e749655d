using System.Runtime.InteropServices;

namespace SELVILOR.App.Hotkeys;

/// <summary>
/// The user32/kernel32 calls behind the hotkeys, the keyboard hook, the selection capture, the
/// target window and the paste. Each wrapper calls Windows; where the DLL or the entry point is
/// missing (Mono on Linux) the first failure switches every later call to
/// <see cref="IdleDesktop"/>, which answers as an idle desktop would, so the callers never see
/// the failure.
/// </summary>
internal static class NativeMethods
{
    public const int WH_KEYBOARD_LL = 13;
    public const uint KEYEVENTF_KEYUP = 0x0002;
    public const uint WM_QUIT = 0x0012;

    public const int VK_SHIFT = 0x10;
    public const int VK_CONTROL = 0x11;
    public const int VK_MENU = 0x12;
    public const int VK_ESCAPE = 0x1B;
    public const int VK_C = 0x43;
    public const int VK_V = 0x56;
    public const int VK_LWIN = 0x5B;
    public const int VK_RWIN = 0x5C;
    public const int VK_LSHIFT = 0xA0;
    public const int VK_RSHIFT = 0xA1;
    public const int VK_LCONTROL = 0xA2;
    public const int VK_RCONTROL = 0xA3;
    public const int VK_LMENU = 0xA4;
    public const int VK_RMENU = 0xA5;

    public delegate nint LowLevelKeyboardProc(int nCode, nint wParam, nint lParam);

    [StructLayout(LayoutKind.Sequential)]
    public struct KbdLlHookStruct
    {
        public uint vkCode;
        public uint scanCode;
        public uint flags;
        public uint time;
        public nuint dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Msg
    {
        public nint hwnd;
        public uint message;
        public nint wParam;
        public nint lParam;
        public uint time;
        public int ptX;
        public int ptY;
    }

    /// <summary>Set once a Windows call turns out to be missing; from then on the stand-in answers.</summary>
    private static volatile bool s_idle;

    /// <summary>Exception filter: true (and the switch to the stand-in made) for a missing DLL or entry point.</summary>
    private static bool Unavailable(Exception ex)
    {
        if (ex is not (DllNotFoundException or EntryPointNotFoundException))
            return false;
        if (!s_idle)
        {
            s_idle = true;
            AppLogger.Warn($"Windows desktop calls unavailable ({ex.GetType().Name}: {ex.Message}) — the idle-desktop stand-in answers from now on");
        }
        return true;
    }

    public static nint SetWindowsHookEx(int idHook, LowLevelKeyboardProc lpfn, nint hMod, uint dwThreadId)
    {
        if (!s_idle)
        {
            try { return Win32.SetWindowsHookEx(idHook, lpfn, hMod, dwThreadId); }
            catch (Exception ex) when (Unavailable(ex)) { }
        }
        return IdleDesktop.SetWindowsHookEx(lpfn);
    }

    public static bool UnhookWindowsHookEx(nint hhk)
    {
        if (!s_idle)
        {
            try { return Win32.UnhookWindowsHookEx(hhk); }
            catch (Exception ex) when (Unavailable(ex)) { }
        }
        return IdleDesktop.UnhookWindowsHookEx(hhk);
    }

    public static nint CallNextHookEx(nint hhk, int nCode, nint wParam, nint lParam)
    {
        if (!s_idle)
        {
            try { return Win32.CallNextHookEx(hhk, nCode, wParam, lParam); }
            catch (Exception ex) when (Unavailable(ex)) { }
        }
        return IdleDesktop.CallNextHookEx();
    }

    public static nint GetModuleHandle(string? lpModuleName)
    {
        if (!s_idle)
        {
            try { return Win32.GetModuleHandle(lpModuleName); }
            catch (Exception ex) when (Unavailable(ex)) { }
        }
        return IdleDesktop.GetModuleHandle();
    }

    public static short GetAsyncKeyState(int vKey)
    {
        if (!s_idle)
        {
            try { return Win32.GetAsyncKeyState(vKey); }
            catch (Exception ex) when (Unavailable(ex)) { }
        }
        return IdleDesktop.GetAsyncKeyState(vKey);
    }

    public static void keybd_event(byte bVk, byte bScan, uint dwFlags, UIntPtr dwExtraInfo)
    {
        if (!s_idle)
        {
            try { Win32.keybd_event(bVk, bScan, dwFlags, dwExtraInfo); return; }
            catch (Exception ex) when (Unavailable(ex)) { }
        }
        IdleDesktop.KeyboardEvent(bVk, dwFlags);
    }

    public static uint GetClipboardSequenceNumber()
    {
        if (!s_idle)
        {
            try { return Win32.GetClipboardSequenceNumber(); }
            catch (Exception ex) when (Unavailable(ex)) { }
        }
        return IdleDesktop.GetClipboardSequenceNumber();
    }

    public static IntPtr GetForegroundWindow()
    {
        if (!s_idle)
        {
            try { return Win32.GetForegroundWindow(); }
            catch (Exception ex) when (Unavailable(ex)) { }
        }
        return IdleDesktop.GetForegroundWindow();
    }

    public static bool SetForegroundWindow(IntPtr hWnd)
    {
        if (!s_idle)
        {
            try { return Win32.SetForegroundWindow(hWnd); }
            catch (Exception ex) when (Unavailable(ex)) { }
        }
        return IdleDesktop.SetForegroundWindow(hWnd);
    }

    public static bool IsWindow(IntPtr hWnd)
    {
        if (!s_idle)
        {
            try { return Win32.IsWindow(hWnd); }
            catch (Exception ex) when (Unavailable(ex)) { }
        }
        return IdleDesktop.IsWindow(hWnd);
    }

    public static uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId)
    {
        if (!s_idle)
        {
            try { return Win32.GetWindowThreadProcessId(hWnd, out processId); }
            catch (Exception ex) when (Unavailable(ex)) { }
        }
        return IdleDesktop.GetWindowThreadProcessId(hWnd, out processId);
    }

    public static int GetWindowTextLength(IntPtr hWnd)
    {
        if (!s_idle)
        {
            try { return Win32.GetWindowTextLength(hWnd); }
            catch (Exception ex) when (Unavailable(ex)) { }
        }
        return IdleDesktop.GetWindowTextLength(hWnd);
    }

    public static int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount)
    {
        if (!s_idle)
        {
            try { return Win32.GetWindowText(hWnd, lpString, nMaxCount); }
            catch (Exception ex) when (Unavailable(ex)) { }
        }
        return IdleDesktop.GetWindowText(hWnd, lpString);
    }

    public static bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk)
    {
        if (!s_idle)
        {
            try { return Win32.RegisterHotKey(hWnd, id, fsModifiers, vk); }
            catch (Exception ex) when (Unavailable(ex)) { }
        }
        return IdleDesktop.RegisterHotKey(hWnd, id);
    }

    public static bool UnregisterHotKey(IntPtr hWnd, int id)
    {
        if (!s_idle)
        {
            try { return Win32.UnregisterHotKey(hWnd, id); }
            catch (Exception ex) when (Unavailable(ex)) { }
        }
        return IdleDesktop.UnregisterHotKey(hWnd, id);
    }

    public static uint GetCurrentThreadId()
    {
        if (!s_idle)
        {
            try { return Win32.GetCurrentThreadId(); }
            catch (Exception ex) when (Unavailable(ex)) { }
        }
        return IdleDesktop.GetCurrentThreadId();
    }

    public static bool PeekMessage(out Msg lpMsg, nint hWnd, uint wMsgFilterMin, uint wMsgFilterMax, uint wRemoveMsg)
    {
        if (!s_idle)
        {
            try { return Win32.PeekMessage(out lpMsg, hWnd, wMsgFilterMin, wMsgFilterMax, wRemoveMsg); }
            catch (Exception ex) when (Unavailable(ex)) { }
        }
        return IdleDesktop.PeekMessage(out lpMsg, wRemoveMsg);
    }

    public static int GetMessage(out Msg lpMsg, nint hWnd, uint wMsgFilterMin, uint wMsgFilterMax)
    {
        if (!s_idle)
        {
            try { return Win32.GetMessage(out lpMsg, hWnd, wMsgFilterMin, wMsgFilterMax); }
            catch (Exception ex) when (Unavailable(ex)) { }
        }
        return IdleDesktop.GetMessage(out lpMsg);
    }

    public static bool PostThreadMessage(uint idThread, uint msg, nint wParam, nint lParam)
    {
        if (!s_idle)
        {
            try { return Win32.PostThreadMessage(idThread, msg, wParam, lParam); }
            catch (Exception ex) when (Unavailable(ex)) { }
        }
        return IdleDesktop.PostThreadMessage(idThread, msg, wParam, lParam);
    }

    public static bool TranslateMessage(ref Msg lpMsg)
    {
        if (!s_idle)
        {
            try { return Win32.TranslateMessage(ref lpMsg); }
            catch (Exception ex) when (Unavailable(ex)) { }
        }
        return IdleDesktop.TranslateMessage(ref lpMsg);
    }

    public static nint DispatchMessage(ref Msg lpMsg)
    {
        if (!s_idle)
        {
            try { return Win32.DispatchMessage(ref lpMsg); }
            catch (Exception ex) when (Unavailable(ex)) { }
        }
        return IdleDesktop.DispatchMessage(ref lpMsg);
    }

    private static class Win32
    {
        [DllImport("user32.dll", SetLastError = true)]
        public static extern nint SetWindowsHookEx(int idHook, LowLevelKeyboardProc lpfn, nint hMod, uint dwThreadId);

        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool UnhookWindowsHookEx(nint hhk);

        [DllImport("user32.dll")]
        public static extern nint CallNextHookEx(nint hhk, int nCode, nint wParam, nint lParam);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern nint GetModuleHandle(string? lpModuleName);

        [DllImport("user32.dll")]
        public static extern short GetAsyncKeyState(int vKey);

        [DllImport("user32.dll")]
        public static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, UIntPtr dwExtraInfo);

        [DllImport("user32.dll")]
        public static extern uint GetClipboardSequenceNumber();

        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool IsWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int GetWindowTextLength(IntPtr hWnd);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        [DllImport("kernel32.dll")]
        public static extern uint GetCurrentThreadId();

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool PeekMessage(out Msg lpMsg, nint hWnd, uint wMsgFilterMin, uint wMsgFilterMax, uint wRemoveMsg);

        [DllImport("user32.dll")]
        public static extern int GetMessage(out Msg lpMsg, nint hWnd, uint wMsgFilterMin, uint wMsgFilterMax);

        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool PostThreadMessage(uint idThread, uint msg, nint wParam, nint lParam);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool TranslateMessage(ref Msg lpMsg);

        [DllImport("user32.dll")]
        public static extern nint DispatchMessage(ref Msg lpMsg);
    }
}
