using SELVILOR.App.Config;

namespace SELVILOR.App.Services;

/// <summary>
/// The refine step of a dictation: the local model when the config's AI backend is local,
/// otherwise the cloud through the vendor's server (whose privacy gate refuses under Privacy).
/// </summary>
public sealed class AiRefineService
{
    private readonly LocalLlmRefineService _local = new();
    private readonly GeminiRefineService _cloud = new();

    /// <summary>
    /// The refined text, or null when there is none. A failing backend is logged and also gives
    /// null, so the pipeline delivers the transcript instead; cancellation and the privacy gate's
    /// refusal are passed on.
    /// </summary>
    public async Task<string?> TryRefineAsync(string whisperText, string asrLanguage, AppConfig config, CancellationToken ct)
    {
        var local = AiBackendMode.IsLocal(config);
        try
        {
            return local
                ? await _local.TryRefineAsync(whisperText, asrLanguage, config, ct).ConfigureAwait(false)
                : await _cloud.TryRefineAsync(whisperText, asrLanguage, config, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not PrivacyCloudBlockedException)
        {
            AppLogger.Warn($"Refine failed ({(local ? "local" : "cloud")}) — delivering the transcript: {ex.Message}");
            return null;
        }
    }
}
