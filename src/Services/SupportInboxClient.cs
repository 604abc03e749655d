using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using SELVILOR.App.Config;

namespace SELVILOR.App.Services;

/// <summary>A reply from the support team, shown to the user once.</summary>
internal sealed record SupportInboxEntry(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("body")] string Body);

/// <summary>
/// Fetches the support team's replies for this device
/// (POST {api.base_url}/v1/support/inbox, answered {"ok": true, "items": [{"id", "body"}]}).
/// </summary>
internal static class SupportInboxClient
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// Blocks until the server answers. <paramref name="supportId"/> null asks for the stored
    /// licence's support ID. False, with no entries, when no readable ok answer came; items
    /// without an id or a text are left out.
    /// </summary>
    public static bool TryFetch(AppConfig config, string? supportId, out IReadOnlyList<SupportInboxEntry> entries)
    {
        entries = Array.Empty<SupportInboxEntry>();
        var baseUrl = config.Api.BaseUrl?.TrimEnd('/');
        if (string.IsNullOrWhiteSpace(baseUrl))
            return false;

        var body = new
        {
            support_id = supportId ?? UserLicenseStore.LoadProfile().SupportId,
            machine_id = MachineIdProvider.GetOrCreate(),
        };

        try
        {
            using var res = Http.PostAsJsonAsync(baseUrl + "/v1/support/inbox", body).ConfigureAwait(false)
                .GetAwaiter().GetResult();
            if (!res.IsSuccessStatusCode)
                return false;

            var answer = res.Content.ReadFromJsonAsync<InboxResponse>().ConfigureAwait(false).GetAwaiter().GetResult();
            if (answer?.Ok != true)
                return false;

            entries = (answer.Items ?? [])
                .Where(e => e != null && !string.IsNullOrWhiteSpace(e.Id) && !string.IsNullOrWhiteSpace(e.Body))
                .ToList();
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException)
        {
            AppLogger.Warn($"Support inbox fetch failed: {ex.GetType().Name}");
            return false;
        }
    }

    private sealed class InboxResponse
    {
        [JsonPropertyName("ok")]
        public bool Ok { get; set; }

        [JsonPropertyName("items")]
        public List<SupportInboxEntry>? Items { get; set; }
    }
}
