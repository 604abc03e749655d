/*
 * Translates Hungarian text to English through a shared local chat client, either as a stream of
 * text deltas or as one buffered string. The buffered path drains the stream into a builder, trims
 * it and applies English fixups. It then checks the result for Hungarian leakage, retries once
 * with an English-only prompt suffix and, unless the style normalizes to "raw", runs profanity
 * cleanup. Every streamed run that gets past the input checks reports completion to the warm host,
 * so idle tracking sees the activity end.
 */
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SELVILOR.App.Config;

namespace SELVILOR.App.Services;

/// <summary>
/// Hungarian → English translation via the shared local LLM chat client.
/// </summary>
public sealed class LocalLlmTranslateService
{
    /// <summary>
    /// Lazy iterator: nothing runs until it is enumerated, and cancellation passed to the
    /// enumerator flows into ct.
    /// </summary>
    public async IAsyncEnumerable<string> StreamDeltasAsync(
        string hungarianText,
        AppConfig config,
        bool englishOnlyRetry = false,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        // Returns before the try, so blank input or a non-local backend yields nothing and does
        // not signal the warm host.
        if (string.IsNullOrWhiteSpace(hungarianText) || !AiBackendMode.IsLocal(config))
            yield break;

        try
        {
            LocalLlmChatClient client;
            // A failed bootstrap is logged and ends the stream with no deltas, and the caller sees
            // that as an empty reply.
            try
            {
                client = await LocalLlmChatClient.GetSharedAsync(config, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"Local translate: bootstrap failed — {ex.Message}");
                yield break;
            }

            var prompt = LocalLlmPrompts.BuildTranslate(hungarianText, config.Ai.Style);
            if (englishOnlyRetry)
                prompt += TranslateOutputGuard.BuildRetryUserSuffix();

            await foreach (var delta in client.StreamChatAsync(
                       prompt, config, ct, options: LocalLlmChatOptions.ForTranslate()).ConfigureAwait(false))
            {
                yield return delta;
            }
        }
        finally
        {
            // Runs after completion, bootstrap failure, cancellation or early disposal by the
            // consumer.
            LocalLlmWarmHost.OnLocalAiActivityCompleted();
        }
    }

    /// <summary>
    /// Non-streaming wrapper. Buffers the whole reply so the output guard
    /// sees a complete string before deciding to retry.
    /// </summary>
    public async Task<string?> TryTranslateAsync(string hungarianText, AppConfig config, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(hungarianText))
            return null;

        var text = await TryTranslateOnceAsync(hungarianText, config, ct, englishOnlyRetry: false).ConfigureAwait(false);
        if (text == null)
            return null;
        // One retry at most; if the retry comes back blank, the first text is kept and then
        // checked again.
        if (TranslateOutputGuard.LooksLikeHungarianOutput(text))
        {
            AppLogger.Warn("Local translate retry: Hungarian leakage detected");
            var retry = await TryTranslateOnceAsync(hungarianText, config, ct, englishOnlyRetry: true).ConfigureAwait(false);
            text = string.IsNullOrWhiteSpace(retry) ? text : retry;
            TranslateOutputGuard.RejectIfHungarianOutput(text);
        }

        // Cleanup is skipped only for "raw"; the normalized style decides, so raw spellings other
        // than "raw" can still match.
        if (RefinePrompts.NormalizeStyle(config.Ai.Style) != "raw")
        {
            text = await LocalLlmProfanityCleanup
                .CleanAsync(text, "en", config.Ai.Style, config, ct)
                .ConfigureAwait(false);
        }

        return text;
    }

    private async Task<string?> TryTranslateOnceAsync(
        string hungarianText,
        AppConfig config,
        CancellationToken ct,
        bool englishOnlyRetry = false)
    {
        var sb = new StringBuilder();
        await foreach (var delta in StreamDeltasAsync(hungarianText, config, englishOnlyRetry, ct).ConfigureAwait(false))
            StreamTextAccumulator.AppendLocalDelta(sb, delta);

        // An empty reply, including a non-local backend or failed bootstrap, becomes null here, so
        // fixups never see blank text.
        var outText = sb.ToString().Trim();
        if (string.IsNullOrWhiteSpace(outText))
            return null;

        outText = EnglishRefineFixups.ApplyText(outText, config.Ai.Style);
        AppLogger.Info($"Local translate ok (out={outText.Length} chars)");
        return outText;
    }
}
