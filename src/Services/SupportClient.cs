using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using SELVILOR.App.Config;

namespace SELVILOR.App.Services;

/// <summary>
/// Sends a bug report or feature request from the support form to the vendor's server
/// (POST {api.base_url}/v1/support/tickets), with its attachments (base64 in the JSON body) and
/// the diagnostics the form promises: support ID, app version, plan and the technical details
/// below. Never the dictated text.
/// </summary>
internal static class SupportClient
{
    /// <summary>Long enough for six 10 MB attachments on a slow line.</summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(180) };

    private static readonly JsonSerializerOptions Json = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    /// <summary>
    /// Blocks until the server answers. False with a localization key when the server refuses the
    /// request (malformed address, attachment too large, too many, missing text or screenshot),
    /// "support_send_failed" for any other refusal, and null when no answer came.
    /// </summary>
    public static bool TrySubmitTicket(
        AppConfig config,
        string type,
        string email,
        string body,
        IReadOnlyList<SupportAttachment> attachments,
        out string? errorKey)
    {
        errorKey = null;
        var baseUrl = config.Api.BaseUrl?.TrimEnd('/');
        if (string.IsNullOrWhiteSpace(baseUrl))
            return false;

        var profile = UserLicenseStore.LoadProfile();
        var request = new
        {
            type,
            email,
            body,
            support_id = profile.SupportId,
            plan = profile.Plan,
            machine_id = MachineIdProvider.GetOrCreate(),
            app_version = AppBranding.Version,
            ui_language = config.Ui.Language,
            os = Environment.OSVersion.VersionString,
            runtime = Environment.Version.ToString(),
            is_64bit = Environment.Is64BitProcess,
            asr_backend = config.Engine.Asr.Backend,
            asr_model = config.Engine.Asr.Model,
            hardware_tier = config.Engine.Hardware.DetectedTier,
            attachments = attachments.Select(a => new
            {
                file_name = a.FileName,
                content_type = a.ContentType,
                kind = a.Kind,
                data = a.Data,
            }).ToList(),
        };

        try
        {
            using var res = Http.PostAsJsonAsync(baseUrl + "/v1/support/tickets", request, Json).ConfigureAwait(false)
                .GetAwaiter().GetResult();
            if (!res.IsSuccessStatusCode)
            {
                AppLogger.Warn($"Support ticket: HTTP {(int)res.StatusCode}.");
                return false;
            }

            var answer = res.Content.ReadFromJsonAsync<TicketResponse>().ConfigureAwait(false).GetAwaiter().GetResult();
            if (answer?.Ok == true)
            {
                AppLogger.Info($"Support ticket sent ({type}, {attachments.Count} attachment(s)): {answer.TicketId}");
                return true;
            }

            errorKey = MapError(answer?.Error);
            AppLogger.Warn($"Support ticket refused: {answer?.Error}");
            return false;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException)
        {
            AppLogger.Warn($"Support ticket failed: {ex.GetType().Name}: {ex.Message}");
            return false;
        }
    }

    private static string MapError(string? error) => error switch
    {
        "invalid_email" => "support_error_email",
        "attachment_too_large" => "support_error_attachment_large",
        "too_many_attachments" => "support_error_too_many",
        "body_required" => "support_error_body",
        "body_too_long" => "support_error_body_long",
        "screenshot_required" => "support_error_screenshot",
        _ => "support_send_failed",
    };

    private sealed class TicketResponse
    {
        [JsonPropertyName("ok")]
        public bool Ok { get; set; }

        [JsonPropertyName("error")]
        public string? Error { get; set; }

        [JsonPropertyName("ticket_id")]
        public string? TicketId { get; set; }
    }
}
