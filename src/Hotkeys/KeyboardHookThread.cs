/*
 * Runs a dedicated thread with its own message loop and executes actions on it synchronously for
 * callers on other threads. Invoke queues a wrapped action and posts a private message. It then
 * blocks until the loop drains the queue and rethrows any exception the action threw. The
 * constructor blocks until the thread has recorded its id and created its message queue, so Invoke
 * can post right after construction.
 */
namespace SELVILOR.App.Hotkeys;

/// <summary>
/// Dedicated STA thread with a Win32 message loop for SetWindowsHookEx(WH_KEYBOARD_LL).
/// Low-level keyboard hooks must live on a thread that pumps messages; running them on
/// ThreadPool causes Win+Alt+key / Escape capture to fail.
/// </summary>
internal sealed class KeyboardHookThread : IDisposable
{
    private const uint WmRunAction = 0x0401; // WM_USER + 1
    private const uint WmQuitLoop = 0x0402; // WM_USER + 2

    private static readonly Lazy<KeyboardHookThread> LazyShared = new(() => new KeyboardHookThread());

    private readonly Thread _thread;
    private readonly ManualResetEventSlim _ready = new();
    private readonly object _queueGate = new();
    private readonly Queue<Action> _actions = new();
    private uint _threadId;
    private volatile bool _disposed;

    public static KeyboardHookThread Shared => LazyShared.Value;

    private KeyboardHookThread()
    {
        _thread = new Thread(ThreadMain)
        {
            IsBackground = true,
            Name = "VoxFlux-KbdHooks",
            Priority = ThreadPriority.AboveNormal
        };
        _thread.Start();
        _ready.Wait();
    }

    public void Invoke(Action action)
    {
        // Before the thread id is known, or after disposal, the action runs inline on the caller's
        // thread.
        if (_disposed || _threadId == 0)
        {
            action();
            return;
        }

        // A call from the loop thread itself runs inline; queuing it would wait forever on a loop
        // that is blocked in this call.
        if (NativeMethods.GetCurrentThreadId() == _threadId)
        {
            action();
            return;
        }

        using var done = new ManualResetEventSlim(false);
        Exception? error = null;
        lock (_queueGate)
        {
            _actions.Enqueue(() =>
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    error = ex;
                }
                finally
                {
                    done.Set();
                }
            });
        }

        // One posted message is enough even when several actions are queued, since DrainActions
        // empties the whole queue.
        NativeMethods.PostThreadMessage(_threadId, WmRunAction, nint.Zero, nint.Zero);

        try
        {
            // If the loop does not respond within 30 seconds the caller gets TimeoutException, and
            // the action may still run later.
            if (!done.Wait(TimeSpan.FromSeconds(30)))
                throw new TimeoutException("Keyboard hook thread did not respond in time.");
        }
        catch (ObjectDisposedException)
        {
            return;
        }

        if (error != null)
            throw error;
    }

    private void ThreadMain()
    {
        _threadId = NativeMethods.GetCurrentThreadId();
        // Calling PeekMessage makes Windows create this thread's message queue, so messages posted
        // to it from then on are not lost.
        NativeMethods.PeekMessage(out _, nint.Zero, 0, 0, 0);
        _ready.Set();

        // GetMessage returns 0 on WM_QUIT and -1 on error, and either value ends the loop.
        while (NativeMethods.GetMessage(out var msg, nint.Zero, 0, 0) > 0)
        {
            if (msg.message == WmQuitLoop)
                break;

            if (msg.message == WmRunAction)
            {
                DrainActions();
                continue;
            }

            // Other messages are dispatched normally; pumping messages is what lets low-level hook
            // callbacks reach this thread.
            NativeMethods.TranslateMessage(ref msg);
            NativeMethods.DispatchMessage(ref msg);
        }
    }

    private void DrainActions()
    {
        for (;;)
        {
            Action? action;
            lock (_queueGate)
            {
                if (_actions.Count == 0)
                    break;
                action = _actions.Dequeue();
            }

            try
            {
                action();
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"Keyboard hook thread action failed: {ex.Message}");
            }
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        if (_threadId != 0)
            NativeMethods.PostThreadMessage(_threadId, WmQuitLoop, nint.Zero, nint.Zero);
        // Waits up to one second for the loop to exit.
        _thread.Join(1000);
        _ready.Dispose();
    }
}
