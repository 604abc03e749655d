/*
 * Holds the warm host's shared mutable state: the lock object, one slot per background task, the
 * last prewarmed model id and the idle timer.
 */
namespace SELVILOR.App.Services;

internal sealed class LocalLlmWarmHostState
{
    internal readonly object Gate = new();
    internal Task? ServerStartTask;
    internal Task? ModelLoadTask;
    internal Task? ServerSwapTask;
    internal Task? ModelFilePrewarmTask;
    internal string? PrewarmCompletedModelId;
    internal System.Threading.Timer? IdleUnloadTimer;

    internal void ResetAll()
    {
        IdleUnloadTimer?.Dispose();
        IdleUnloadTimer = null;
        ServerStartTask = null;
        ModelLoadTask = null;
        ServerSwapTask = null;
        ModelFilePrewarmTask = null;
        PrewarmCompletedModelId = null;
    }

    /// <summary>
    /// A null or finished task is not in flight, so callers treat its slot as free and start a new
    /// task.
    /// </summary>
    internal static bool IsInFlight(Task? task) =>
        task is not null && !task.IsCompleted && !task.IsFaulted && !task.IsCanceled;
}
