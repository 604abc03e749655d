using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace SELVILOR.App.Services;

/// <summary>
/// The cloud AI calls go through the vendor's server (config.Api.BaseUrl), which holds the Gemini
/// access; the program sends its licence key and machine id with each request.
/// </summary>
internal static class GeminiProxyClient
{
    /// <summary>One client for the proxy calls; the limit covers a whole streamed answer.</summary>
    public static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(120) };

    /// <summary>
    /// Request names come from the anonymous bodies' member names as written; answers are read
    /// case-insensitively.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Posts <paramref name="payload"/> as JSON and yields the text deltas of the answer, a
    /// server-sent event stream of "data: {"delta": "..."}" lines closed by "data: [DONE]". A
    /// non-success status is logged and gives an empty stream; an error event throws, so a half
    /// answer is never taken for the whole. Network failures are left to the caller.
    /// </summary>
    public static async IAsyncEnumerable<string> PostStreamDeltasAsync(
        string apiBase,
        string path,
        object payload,
        string logLabel,
        [EnumeratorCancellation] CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, apiBase + path)
        {
            Content = JsonContent.Create(payload, payload.GetType(), options: JsonOptions),
        };
        using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            var raw = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            AppLogger.Warn($"{logLabel}: HTTP {(int)response.StatusCode}");
            if (!string.IsNullOrWhiteSpace(raw) && raw.Length < 500)
                AppLogger.Warn($"{logLabel} response: {raw.Trim()}");
            yield break;
        }

        await foreach (var data in ServerSentEvents.ReadDataAsync(response, ct).ConfigureAwait(false))
        {
            var delta = ReadDelta(data, logLabel);
            if (delta.Length > 0)
                yield return delta;
        }
    }

    private static string ReadDelta(string json, string logLabel)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        if (root.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.String)
        {
            AppLogger.Warn($"{logLabel}: stream error {error.GetString()}");
            throw new InvalidOperationException(CloudErrorText.Describe(error.GetString()));
        }

        return root.TryGetProperty("delta", out var delta) && delta.ValueKind == JsonValueKind.String
            ? delta.GetString() ?? ""
            : "";
    }
}
