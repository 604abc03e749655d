using SELVILOR.App.Config;

namespace SELVILOR.App.Services;

/// <summary>
/// One bootstrap run's progress as a single percent over every planned step. Each step's share is
/// its typical size (the sizes BootstrapDiskSpace counts); a step with a known content length moves
/// through its share by the bytes received, any other jumps at its end. The percent only rises, and
/// 100 is reported by <see cref="ReportComplete"/> alone.
/// </summary>
internal sealed class BootstrapDownloadProgress(Action<BootstrapStatus> report)
{
    private const string MessageKey = "bootstrap_downloading";

    private readonly object _gate = new();
    private readonly List<(BootstrapPhase Phase, long Weight)> _steps = new();
    private int _nextStep;
    private long _doneWeight;
    private int _lastPercent = -1;

    public void PlanWhisperEngine() => _steps.Add((BootstrapPhase.Engine, BootstrapDiskSpace.WhisperEngineBytes));

    public void PlanWhisperModel() => _steps.Add((BootstrapPhase.Model, BootstrapDiskSpace.WhisperModelBytes));

    public void PlanLlamaEngine() => _steps.Add((BootstrapPhase.LlmEngine, BootstrapDiskSpace.LlamaEngineBytes));

    public void PlanLlmModel(LocalLlmModelDefinition model) => _steps.Add((BootstrapPhase.LlmModel, model.TypicalDownloadBytes));

    /// <summary>Runs the next planned step, giving it a byte progress scaled by <paramref name="contentLength"/>.</summary>
    public async Task RunStepAsync(
        Func<IProgress<long>, CancellationToken, Task> step,
        long? contentLength,
        CancellationToken ct)
    {
        var (phase, weight) = _steps[_nextStep];
        var startWeight = _doneWeight;
        Report(phase, startWeight);

        var bytesProgress = new BytesProgress(received =>
        {
            if (contentLength is > 0 and var length)
                Report(phase, startWeight + (long)(weight * ((double)Math.Min(received, length) / length)));
        });
        await step(bytesProgress, ct).ConfigureAwait(false);

        _nextStep++;
        _doneWeight = startWeight + weight;
        Report(phase, _doneWeight);
    }

    public void ReportComplete()
    {
        var phase = _steps.Count > 0 ? _steps[_steps.Count - 1].Phase : BootstrapPhase.Model;
        lock (_gate)
            _lastPercent = 100;
        report(new BootstrapStatus(phase, 100, MessageKey));
    }

    private void Report(BootstrapPhase phase, long doneWeight)
    {
        long totalWeight = _steps.Sum(s => s.Weight);
        var percent = totalWeight > 0 ? (int)Math.Min(99, doneWeight * 100 / totalWeight) : 0;
        // Byte reports can arrive from several threads and out of order; only a rise is passed on.
        lock (_gate)
        {
            if (percent <= _lastPercent)
                return;
            _lastPercent = percent;
        }

        report(new BootstrapStatus(phase, percent, MessageKey));
    }

    /// <summary>Reports on the calling thread, unlike Progress&lt;T&gt;, which posts to a captured context.</summary>
    private sealed class BytesProgress(Action<long> onReport) : IProgress<long>
    {
        public void Report(long value) => onReport(value);
    }
}
