/*
 * Keeps a completion flag and the startup probe task. ScheduleProbe starts the probe at most once
 * per process, and WaitAsync lets callers wait on it with a timeout. The flag is set back to true
 * when the probe ends, whether it succeeded or threw.
 */
namespace SELVILOR.App.Services;

/// <summary>
/// Tracks whether the default chain (Ollama refine + cloud ping) is ready for double Ctrl.
/// </summary>
public static class StartupReadiness
{
    private static readonly object Gate = new();
    /// <summary>
    /// Starts true, so before any probe is scheduled WaitAsync returns true at once.
    /// </summary>
    private static volatile bool _isComplete = true;
    private static Task _probeTask = Task.CompletedTask;
    private static volatile bool _startupProbeScheduled;

    public static bool IsComplete => _isComplete;

    public static void MarkIncomplete()
    {
        _isComplete = false;
    }

    public static void MarkComplete()
    {
        _isComplete = true;
    }

    public static Task GetProbeTask()
    {
        lock (Gate)
            return _probeTask;
    }

    /// <summary>Starts the first startup chain probe (once per app launch).</summary>
    public static void ScheduleProbe(Func<Task> runProbe)
    {
        lock (Gate)
        {
            if (_startupProbeScheduled)
                return;

            _startupProbeScheduled = true;
            _isComplete = false;
            // The probe delegate is invoked while Gate is held, up to its first await.
            _probeTask = RunProbeWrappedAsync(runProbe);
        }
    }

    public static async Task<bool> WaitAsync(TimeSpan timeout, CancellationToken ct = default)
    {
        Task probe;
        lock (Gate)
            probe = _probeTask;

        if (_isComplete)
            return true;

        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(timeout);

        try
        {
            // If MarkIncomplete cleared the flag after the probe finished, this wait returns at
            // once and the result is false.
            await probe.WaitAsync(timeoutCts.Token).ConfigureAwait(false);
            return _isComplete;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return false;
        }
    }

    private static async Task RunProbeWrappedAsync(Func<Task> runProbe)
    {
        try
        {
            await runProbe().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Startup probe: " + ex.Message);
        }
        finally
        {
            _isComplete = true;
        }
    }
}
