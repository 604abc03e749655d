using SELVILOR.App.Services;

namespace SELVILOR.App.UI;

/// <summary>
/// Limits how often bootstrap progress is marshalled to the UI thread. A status arriving within the
/// interval of the last update is held as pending (the newest replaces an older one), for the next
/// update to apply; a forced status and the final 100 % always pass.
/// </summary>
internal sealed class BootstrapUiThrottle(int intervalMs)
{
    private readonly object _gate = new();
    private readonly long _intervalTicks = intervalMs * Stopwatch.Frequency / 1000;
    private long? _lastUpdate;
    private BootstrapStatus? _pending;

    /// <summary>
    /// True when <paramref name="status"/> should be shown now; it then supersedes anything held.
    /// Otherwise it is held for <see cref="TakePending"/>.
    /// </summary>
    public bool ShouldUpdate(BootstrapStatus status, bool force)
    {
        var now = Stopwatch.GetTimestamp();
        lock (_gate)
        {
            if (force || status.Percent >= 100 || _lastUpdate is not { } last || now - last >= _intervalTicks)
            {
                // Counted from here too, so statuses arriving before the UI thread applies this
                // one are held rather than all marshalled.
                _lastUpdate = now;
                _pending = null;
                return true;
            }

            _pending = status;
            return false;
        }
    }

    /// <summary>The UI applied an update; the interval starts again.</summary>
    public void MarkUpdated()
    {
        lock (_gate)
            _lastUpdate = Stopwatch.GetTimestamp();
    }

    /// <summary>The status held back since the last update, once; null when none.</summary>
    public BootstrapStatus? TakePending()
    {
        lock (_gate)
        {
            var pending = _pending;
            _pending = null;
            return pending;
        }
    }
}
