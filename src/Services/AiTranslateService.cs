using SELVILOR.App.Config;

namespace SELVILOR.App.Services;

/// <summary>
/// The HU→EN translation: the local model when the config's AI backend is local, otherwise the
/// cloud through the vendor's server (whose privacy gate refuses under Privacy).
/// </summary>
public sealed class AiTranslateService
{
    private readonly LocalLlmTranslateService _local = new();
    private readonly GeminiTranslateService _cloud = new();

    /// <summary>
    /// The English text, or null when there is none (the pipeline then reports the translation as
    /// failed). Hungarian output is refused with an exception by the backends' output guard.
    /// </summary>
    public Task<string?> TryTranslateAsync(string hungarianText, AppConfig config, CancellationToken ct)
        => AiBackendMode.IsLocal(config)
            ? _local.TryTranslateAsync(hungarianText, config, ct)
            : _cloud.TryTranslateAsync(hungarianText, config, ct);
}
