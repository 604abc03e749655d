/*
 * Translates Hungarian text through an HTTP proxy, either as a stream of text deltas or as one
 * finished string. Both public entry points check in the same order: blank input returns nothing,
 * the privacy gate may throw, and a missing base URL is logged and ends the call. After that the
 * stored license key must exist before a request body is built. The streaming path relays deltas
 * from GeminiProxyClient as they arrive, while the one-shot path posts to /v1/translate, polishes
 * the reply for the configured style and checks the output before returning it.
 */
using System.Net;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using SELVILOR.App.Config;

namespace SELVILOR.App.Services;

public sealed class GeminiTranslateService
{
    public async IAsyncEnumerable<string> StreamDeltasAsync(
        string hungarianText,
        AppConfig config,
        [EnumeratorCancellation] CancellationToken ct)
    {
        // Blank input ends the stream before the privacy gate runs, so whitespace never raises a
        // block exception.
        if (string.IsNullOrWhiteSpace(hungarianText))
            yield break;

        // Throws out to the caller instead of ending the stream quietly, and runs before any URL
        // or key lookup.
        PrivacyCloudGate.ThrowIfBlocked(config, "translate stream");

        // Trailing slashes are trimmed so that appending "/v1/translate/stream" gives exactly one
        // slash.
        var apiBase = config.Api.BaseUrl?.TrimEnd('/');
        if (string.IsNullOrWhiteSpace(apiBase))
        {
            AppLogger.Warn("Gemini translate stream: no API base URL");
            yield break;
        }

        await foreach (var delta in StreamViaProxyAsync(apiBase, hungarianText, config, ct))
            yield return delta;
    }

    /// <summary>
    /// Returns null for blank input, a missing URL or key, or any failure during the request; the
    /// privacy gate's exception is not caught here.
    /// </summary>
    public async Task<string?> TryTranslateAsync(string hungarianText, AppConfig config, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(hungarianText))
            return null;

        PrivacyCloudGate.ThrowIfBlocked(config, "translate");

        var apiBase = config.Api.BaseUrl?.TrimEnd('/');
        if (string.IsNullOrWhiteSpace(apiBase))
        {
            AppLogger.Warn("Gemini translate: no API base URL");
            return null;
        }

        return await TryTranslateViaProxyAsync(apiBase, hungarianText, config, ct);
    }

    /// <summary>
    /// Success needs Ok to be true and Text to be non-blank; otherwise Error is logged.
    /// </summary>
    private sealed class ProxyTranslateResponse
    {
        [JsonPropertyName("ok")]
        public bool Ok { get; set; }

        [JsonPropertyName("error")]
        public string? Error { get; set; }

        [JsonPropertyName("text")]
        public string? Text { get; set; }
    }

    /// <summary>
    /// Streamed deltas are passed through as they are, without the trimming, style fixups and
    /// output guard that the one-shot path applies.
    /// </summary>
    private static async IAsyncEnumerable<string> StreamViaProxyAsync(
        string apiBase,
        string text,
        AppConfig config,
        [EnumeratorCancellation] CancellationToken ct)
    {
        // The key goes in the request body, so a missing key ends the stream with no request sent.
        var key = UserLicenseStore.LoadKey();
        if (string.IsNullOrWhiteSpace(key))
        {
            AppLogger.Warn("Gemini translate stream proxy: no license key");
            yield break;
        }

        var reqBody = BuildTranslateBody(key, text, config);
        await foreach (var delta in GeminiProxyClient.PostStreamDeltasAsync(
                           apiBase,
                           "/v1/translate/stream",
                           reqBody,
                           "Gemini translate stream proxy",
                           ct))
            yield return delta;
    }

    private static async Task<string?> TryTranslateViaProxyAsync(
        string apiBase,
        string text,
        AppConfig config,
        CancellationToken ct)
    {
        var key = UserLicenseStore.LoadKey();
        if (string.IsNullOrWhiteSpace(key))
        {
            AppLogger.Warn("Gemini translate proxy: no license key");
            return null;
        }

        // The body is built outside the try, so exceptions from building it are not turned into
        // null.
        var reqBody = BuildTranslateBody(key, text, config);

        try
        {
            using var response = await GeminiProxyClient.Http.PostAsJsonAsync(
                $"{apiBase}/v1/translate",
                reqBody,
                GeminiProxyClient.JsonOptions,
                ct);

            // The body is read before the status check so that error replies can be logged.
            var raw = await response.Content.ReadAsStringAsync(ct);
            if (!response.IsSuccessStatusCode)
            {
                // A 404 gets its own message; any other failure logs only its code, for example
                // "HTTP 502".
                var msg = response.StatusCode == HttpStatusCode.NotFound
                    ? "translate_endpoint_missing (deploy Cloud Run API)"
                    : $"HTTP {(int)response.StatusCode}";
                AppLogger.Warn($"Gemini translate proxy {msg}");
                // Only short bodies, under 500 characters, are logged to keep the log small.
                if (!string.IsNullOrWhiteSpace(raw) && raw.Length < 500)
                    AppLogger.Warn("Gemini translate proxy response: " + raw.Trim());
                return null;
            }

            var payload = JsonSerializer.Deserialize<ProxyTranslateResponse>(raw, GeminiProxyClient.JsonOptions);
            // A 200 reply with ok=false or empty text falls through to the warning and returns
            // null.
            if (payload?.Ok == true && !string.IsNullOrWhiteSpace(payload.Text))
            {
                var fromProxy = payload.Text.Trim();
                var polished = EnglishRefineFixups.ApplyText(
                    fromProxy,
                    config.Ai.Style);
                // Any exception thrown here is caught below, so the caller gets null and never
                // sees the rejected text.
                TranslateOutputGuard.RejectIfHungarianOutput(polished);

                AppLogger.Info($"Gemini translate proxy ok (out={polished.Length} chars)");
                return polished;
            }

            AppLogger.Warn($"Gemini translate proxy: {payload?.Error ?? "failed"}");
            return null;
        }
        catch (Exception ex)
        {
            // This also catches cancellation, so a cancelled token returns null rather than an
            // OperationCanceledException.
            AppLogger.Warn("Gemini translate proxy: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Serialized with GeminiProxyClient.JsonOptions, so JSON names follow these member names under
    /// that options' naming policy; style and model are normalized before sending.
    /// </summary>
    private static object BuildTranslateBody(string licenseKey, string text, AppConfig config)
    {
        return new
        {
            licenseKey,
            machineId = MachineIdProvider.GetOrCreate(),
            text,
            style = RefinePrompts.NormalizeStyle(config.Ai.Style),
            model = CloudModelDefaults.Normalize(config.Ai.CloudModel),
        };
    }
}
