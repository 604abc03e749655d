/*
 * Streams refined text for a transcript from a cloud proxy, or collects that stream into one
 * string. TryRefineAsync consumes StreamDeltasAsync, which checks the feature switch, the privacy
 * gate and the base URL before handing off to StreamViaProxyAsync. That method loads the license
 * key, builds the request payload and yields each delta from the proxy's refine stream. A missing
 * URL or key ends the stream with no items and only a logged warning.
 */
using System.Runtime.CompilerServices;
using SELVILOR.App.Config;

namespace SELVILOR.App.Services;

/// <summary>
/// Refines transcribed text by streaming it through the cloud proxy.
/// </summary>
public sealed class GeminiRefineService
{
    public async IAsyncEnumerable<string> StreamDeltasAsync(
        string whisperText,
        string asrLanguage,
        AppConfig config,
        [EnumeratorCancellation] CancellationToken ct)
    {
        if (!AiFeature.IsRefineEnabled(config) || string.IsNullOrWhiteSpace(whisperText))
            yield break;

        PrivacyCloudGate.ThrowIfBlocked(config, "refine");

        // Trimming a trailing '/' keeps the join with "/v1/refine/stream" from producing a double
        // slash.
        var apiBase = config.Api.BaseUrl?.TrimEnd('/');
        if (string.IsNullOrWhiteSpace(apiBase))
        {
            AppLogger.Warn("Gemini refine: no API base URL (cloud only)");
            yield break;
        }

        // The await using disposes the proxy stream even when the consumer stops enumerating
        // early.
        await using var enumerator = StreamViaProxyAsync(apiBase, whisperText, asrLanguage, config, ct).GetAsyncEnumerator();
        while (await enumerator.MoveNextAsync())
            yield return enumerator.Current;
    }

    public async Task<string?> TryRefineAsync(string whisperText, string asrLanguage, AppConfig config, CancellationToken ct)
    {
        if (!AiFeature.IsRefineEnabled(config) || string.IsNullOrWhiteSpace(whisperText))
            return null;

        var normalized = RefinePrompts.NormalizeLanguage(asrLanguage);
        // The word-spacing flag passed to the accumulator is true only when the normalized
        // language is "en".
        var insertWordSpaces = normalized == "en";
        var sb = new System.Text.StringBuilder();
        await foreach (var delta in StreamDeltasAsync(whisperText, asrLanguage, config, ct))
            StreamTextAccumulator.ApplyChunk(sb, delta, insertWordSpaces, true);

        var refined = sb.ToString().Trim();
        // An all-whitespace result maps to null, the same as a disabled feature or empty input.
        return string.IsNullOrWhiteSpace(refined) ? null : refined;
    }

    private static async IAsyncEnumerable<string> StreamViaProxyAsync(
        string apiBase,
        string whisperText,
        string asrLanguage,
        AppConfig config,
        [EnumeratorCancellation] CancellationToken ct)
    {
        var licenseKey = UserLicenseStore.LoadKey();
        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            AppLogger.Warn("Gemini refine stream proxy: no license key");
            yield break;
        }

        var payload = new
        {
            licenseKey,
            machineId = MachineIdProvider.GetOrCreate(),
            text = whisperText,
            asrLanguage = RefinePrompts.NormalizeLanguage(asrLanguage),
            outputStyle = RefinePrompts.NormalizeStyle(config.Ai.Style),
            cloudModel = CloudModelDefaults.Normalize(config.Ai.CloudModel),
        };

        await foreach (var delta in GeminiProxyClient.PostStreamDeltasAsync(
            apiBase, "/v1/refine/stream", payload, "Gemini refine stream proxy", ct))
        {
            yield return delta;
        }
    }
}
