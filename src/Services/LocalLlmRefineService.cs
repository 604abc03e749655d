/*
 * Turns dictated text into a refined version by streaming a chat completion from the shared local
 * LLM client. StreamDeltasAsync is the live path: it yields each delta with line breaks flattened
 * and, for Hungarian or English, per-delta fixups applied. TryRefineAsync is the whole-text path:
 * CollectRefineStreamAsync streams the same prompt without per-delta fixups,
 * CollectRefineTextAsync joins and trims the pieces, and then profanity cleanup and language
 * fixups run on the complete string. Each path that gets past its opening checks calls
 * LocalLlmWarmHost.OnLocalAiActivityCompleted in a finally block.
 */
using System.Text;
using SELVILOR.App.Config;

namespace SELVILOR.App.Services;

/// <summary>Refines dictated text with the local LLM backend.</summary>
public sealed class LocalLlmRefineService
{
    /// <summary>
    /// Yields nothing when refine is disabled, the input is blank or the backend is not local.
    /// These early exits happen before the try, so the warm-host notification does not run for
    /// them.
    /// </summary>
    public async IAsyncEnumerable<string> StreamDeltasAsync(
        string whisperText,
        string asrLanguage,
        AppConfig config,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        if (!AiFeature.IsRefineEnabled(config) || string.IsNullOrWhiteSpace(whisperText))
            yield break;

        if (!AiBackendMode.IsLocal(config))
            yield break;

        try
        {
            LocalLlmChatClient client;
            // Only the client lookup is wrapped in try/catch, because C# forbids yield return
            // inside a try that has a catch clause. If the lookup fails, a warning is logged and
            // the stream ends empty.
            try
            {
                client = await LocalLlmChatClient.GetSharedAsync(config, ct);
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"Local refine: bootstrap failed — {ex.Message}");
                yield break;
            }

            var lang = RefinePrompts.NormalizeLanguage(asrLanguage);
            var style = RefinePrompts.NormalizeStyle(config.Ai.Style);
            var prompt = LocalLlmPrompts.BuildRefine(whisperText, lang, config.Ai.Style);
            var opts = LocalLlmChatOptions.ForRefine(whisperText.Length, lang, style);

            // A context is created once, before the loop, so every delta of this stream is passed
            // the same instance. Languages other than hu and en get null and receive only
            // line-break flattening.
            var huCtx = lang == "hu" ? new HungarianRefineContext(style) : null;
            var enCtx = lang == "en" ? new EnglishRefineContext(style) : null;

            await foreach (var delta in client.StreamChatAsync(prompt, config, ct, null, opts))
            {
                var sanitized = SanitizeStreamDelta(delta, lang, huCtx, enCtx, applyDeltaFixups: true);
                // Deltas that are empty after sanitizing are dropped, so consumers never receive
                // an empty string.
                if (string.IsNullOrEmpty(sanitized))
                    continue;
                yield return sanitized;
            }
        }
        finally
        {
            LocalLlmWarmHost.OnLocalAiActivityCompleted();
        }
    }

    /// <summary>Non-streaming full refine.</summary>
    public async Task<string?> TryRefineAsync(
        string whisperText,
        string asrLanguage,
        AppConfig config,
        CancellationToken ct)
    {
        // Returns null for disabled refine or blank input. It also returns null when nothing was
        // collected, which covers a non-local backend and a failed client bootstrap, since the
        // inner stream then yields nothing.
        if (!AiFeature.IsRefineEnabled(config) || string.IsNullOrWhiteSpace(whisperText))
            return null;

        try
        {
            // The normalized language goes to profanity cleanup, while the raw asrLanguage is
            // passed to both the collection step and DictationLanguageFixups.
            var lang = RefinePrompts.NormalizeLanguage(asrLanguage);
            var collected = await CollectRefineTextAsync(whisperText, asrLanguage, config, ct);
            if (string.IsNullOrWhiteSpace(collected))
                return null;

            // Profanity cleanup runs before the language fixups, so the fixups see the cleaned
            // text.
            collected = await LocalLlmProfanityCleanup.CleanAsync(collected, lang, config.Ai.Style, config, ct);
            collected = DictationLanguageFixups.Apply(collected, asrLanguage, config.Ai.Style,
                                                         config.Output.GeminateCorrectionEnabled);
            AppLogger.Info($"Local refine ok (in={whisperText.Length} out={collected.Length} chars)");
            return collected;
        }
        finally
        {
            LocalLlmWarmHost.OnLocalAiActivityCompleted();
        }
    }

    private async Task<string> CollectRefineTextAsync(
        string whisperText,
        string asrLanguage,
        AppConfig config,
        CancellationToken ct)
    {
        var sb = new StringBuilder();
        await foreach (var delta in CollectRefineStreamAsync(whisperText, asrLanguage, config, ct))
            StreamTextAccumulator.AppendLocalDelta(sb, delta);

        // Trimming removes leading and trailing spaces, including those produced by flattened line
        // breaks at the ends of the output.
        return sb.ToString().Trim();
    }

    private async IAsyncEnumerable<string> CollectRefineStreamAsync(
        string whisperText,
        string asrLanguage,
        AppConfig config,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        if (!AiFeature.IsRefineEnabled(config) || string.IsNullOrWhiteSpace(whisperText))
            yield break;

        if (!AiBackendMode.IsLocal(config))
            yield break;

        try
        {
            LocalLlmChatClient client;
            try
            {
                client = await LocalLlmChatClient.GetSharedAsync(config, ct);
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"Local refine: bootstrap failed — {ex.Message}");
                yield break;
            }

            var lang = RefinePrompts.NormalizeLanguage(asrLanguage);
            var style = RefinePrompts.NormalizeStyle(config.Ai.Style);
            var prompt = LocalLlmPrompts.BuildRefine(whisperText, lang, config.Ai.Style);
            var opts = LocalLlmChatOptions.ForRefine(whisperText.Length, lang, style);

            await foreach (var delta in client.StreamChatAsync(prompt, config, ct, null, opts))
            {
                // Per-delta fixups are skipped here because TryRefineAsync applies whole-text
                // fixups after collection.
                var sanitized = SanitizeStreamDelta(delta, lang, null, null, applyDeltaFixups: false);
                if (!string.IsNullOrEmpty(sanitized))
                    yield return sanitized;
            }
        }
        finally
        {
            LocalLlmWarmHost.OnLocalAiActivityCompleted();
        }
    }

    private static string SanitizeStreamDelta(
        string delta,
        string lang,
        HungarianRefineContext? huCtx,
        EnglishRefineContext? enCtx,
        bool applyDeltaFixups)
    {
        // A null or empty delta is returned unchanged, and both callers skip it.
        if (string.IsNullOrEmpty(delta))
            return delta;

        // Each line break becomes one space; for example, "a\r\nb" becomes "a b".
        var sanitized = delta.ReplaceLineEndings(" ");
        if (!applyDeltaFixups)
            return sanitized;

        // Fixups apply only when the language matches and a context was supplied. Otherwise the
        // flattened text is returned unchanged.
        if (lang == "hu" && huCtx is not null)
            return HungarianRefineFixups.ApplyDelta(sanitized, huCtx);

        if (lang == "en" && enCtx is not null)
            return EnglishRefineFixups.ApplyDelta(sanitized, enCtx);

        return sanitized;
    }
}
