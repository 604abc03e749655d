/*
 * Runs queued actions one at a time, in order, on a single background worker thread, so hook
 * callbacks can hand off work and return quickly. Enqueue adds to a locked queue and signals the
 * worker. ScheduleDelayed wraps an action in a sleep that also runs on that worker. Exceptions
 * thrown by actions are logged and not rethrown.
 */
namespace SELVILOR.App.Hotkeys;

/// <summary>Serializes hotkey callbacks off the keyboard hook thread (avoids SendKeys deadlocks).</summary>
internal sealed class HotkeyActionThread : IDisposable
{
    private static readonly Lazy<HotkeyActionThread> LazyShared = new(() => new HotkeyActionThread());

    private readonly Thread _thread;
    private readonly AutoResetEvent _signal = new(false);
    private readonly object _gate = new();
    private readonly Queue<Action> _immediate = new();
    private volatile bool _disposed;

    public static HotkeyActionThread Shared => LazyShared.Value;

    private HotkeyActionThread()
    {
        _thread = new Thread(WorkerLoop)
        {
            IsBackground = true,
            Name = "VoxFlux-HotkeyActions",
            Priority = ThreadPriority.AboveNormal
        };
        _thread.Start();
    }

    /// <summary>Queue work — e.g. after a hook callback that should return quickly.</summary>
    public void Enqueue(Action action)
    {
        // After disposal there is no worker, so the action runs inline on the caller's thread.
        if (_disposed)
        {
            action();
            return;
        }

        lock (_gate)
            _immediate.Enqueue(action);
        _signal.Set();
    }

    public void ScheduleDelayed(int delayMs, Action action)
    {
        Enqueue(() =>
        {
            // The sleep occupies the worker and holds back every action queued after it.
            Thread.Sleep(Math.Max(0, delayMs));
            if (!_disposed)
                action();
        });
    }

    private void WorkerLoop()
    {
        while (!_disposed)
        {
            Action? action = null;
            lock (_gate)
            {
                if (_immediate.Count > 0)
                    action = _immediate.Dequeue();
            }

            if (action != null)
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    AppLogger.Warn($"Hotkey action failed: {ex.Message}");
                }

                continue;
            }

            // The 5 ms timeout lets the loop recheck _disposed even without a signal.
            _signal.WaitOne(5);
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _signal.Set();
        // Waits at most 500 ms; an action still running after that is left on the background
        // thread.
        _thread.Join(500);
        _signal.Dispose();
    }
}
