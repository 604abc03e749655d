// STAND-IN for the Windows desktop (user32.dll / kernel32.dll) where those DLLs do not exist,
// i.e. under Mono on Linux. NativeMethods (src/Hotkeys/NativeMethods.cs) calls Windows first and
// switches to this class after the first DllNotFoundException / EntryPointNotFoundException; on
// Windows it is never reached. It answers as an idle desktop with no other program's window in
// front would: no key is down, no window is in front, hotkeys and the keyboard hook register but
// no key ever arrives, injected keys reach no window, the clipboard sequence never moves on its
// own. Thread message queues are real (per managed thread), so KeyboardHookThread's
// PostThreadMessage / GetMessage loop works. Compiled always (SELVILOR.App.csproj), since the
// choice is made at run time.
using System.Threading;

namespace SELVILOR.App.Hotkeys;

internal static class IdleDesktop
{
    private static readonly object Gate = new();
    private static readonly Dictionary<uint, Queue<NativeMethods.Msg>> ThreadQueues = new();
    private static readonly HashSet<(IntPtr, int)> Hotkeys = new();
    private static long s_nextHook;

    public static uint GetCurrentThreadId() => (uint)Thread.CurrentThread.ManagedThreadId;

    public static nint GetModuleHandle() => nint.Zero;

    /// <summary>The hook is accepted; on an idle desktop no key event ever reaches it.</summary>
    public static nint SetWindowsHookEx(NativeMethods.LowLevelKeyboardProc proc) =>
        (nint)Interlocked.Increment(ref s_nextHook);

    public static bool UnhookWindowsHookEx(nint hook) => hook != nint.Zero;

    public static nint CallNextHookEx() => nint.Zero;

    public static short GetAsyncKeyState(int vKey) => 0;

    /// <summary>No window has the keyboard focus, so an injected key goes nowhere.</summary>
    public static void KeyboardEvent(byte vk, uint flags)
    {
    }

    /// <summary>Nothing else writes the clipboard, so its sequence number stays where it is.</summary>
    public static uint GetClipboardSequenceNumber() => 1;

    public static IntPtr GetForegroundWindow() => IntPtr.Zero;

    public static bool SetForegroundWindow(IntPtr hWnd) => false;

    public static bool IsWindow(IntPtr hWnd) => false;

    public static uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId)
    {
        processId = 0;
        return 0;
    }

    public static int GetWindowTextLength(IntPtr hWnd) => 0;

    public static int GetWindowText(IntPtr hWnd, StringBuilder text)
    {
        text.Clear();
        return 0;
    }

    /// <summary>No other program holds any chord, so every registration succeeds once.</summary>
    public static bool RegisterHotKey(IntPtr hWnd, int id)
    {
        lock (Gate) return Hotkeys.Add((hWnd, id));
    }

    public static bool UnregisterHotKey(IntPtr hWnd, int id)
    {
        lock (Gate) return Hotkeys.Remove((hWnd, id));
    }

    /// <summary>Like Windows, the first peek creates the calling thread's message queue.</summary>
    public static bool PeekMessage(out NativeMethods.Msg msg, uint removeFlags)
    {
        const uint PmRemove = 0x0001;
        lock (Gate)
        {
            var queue = QueueOfCurrentThread();
            if (queue.Count == 0)
            {
                msg = default;
                return false;
            }

            msg = (removeFlags & PmRemove) != 0 ? queue.Dequeue() : queue.Peek();
            return true;
        }
    }

    /// <summary>Blocks until a message is posted to this thread; 0 for WM_QUIT, as Windows does.</summary>
    public static int GetMessage(out NativeMethods.Msg msg)
    {
        lock (Gate)
        {
            var queue = QueueOfCurrentThread();
            while (queue.Count == 0)
                Monitor.Wait(Gate);
            msg = queue.Dequeue();
            return msg.message == NativeMethods.WM_QUIT ? 0 : 1;
        }
    }

    /// <summary>False when the thread has no message queue yet, as Windows answers.</summary>
    public static bool PostThreadMessage(uint threadId, uint message, nint wParam, nint lParam)
    {
        lock (Gate)
        {
            if (!ThreadQueues.TryGetValue(threadId, out var queue))
                return false;
            queue.Enqueue(new NativeMethods.Msg
            {
                message = message,
                wParam = wParam,
                lParam = lParam,
                time = (uint)Environment.TickCount,
            });
            Monitor.PulseAll(Gate);
            return true;
        }
    }

    public static bool TranslateMessage(ref NativeMethods.Msg msg) => false;

    /// <summary>Thread messages have no window to be dispatched to.</summary>
    public static nint DispatchMessage(ref NativeMethods.Msg msg) => nint.Zero;

    private static Queue<NativeMethods.Msg> QueueOfCurrentThread()
    {
        var id = GetCurrentThreadId();
        if (!ThreadQueues.TryGetValue(id, out var queue))
            ThreadQueues[id] = queue = new Queue<NativeMethods.Msg>();
        return queue;
    }
}
