/*
 * Sends one recorded WAV to a cloud endpoint for transcription and refinement, and returns the
 * text with timings. ProcessAsync runs privacy and speech checks, measures the audio length, and
 * encodes the WAV to a temporary MP3, which it reads and then deletes. CallProxyAsync posts those
 * bytes as base64 JSON together with the license key, machine id, mode, style and model. The reply
 * is validated and passed through output guards before the text and a possibly-incomplete flag
 * come back. Encoding, API and total time are measured with separate stopwatches and logged.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using NAudio.Wave;

namespace SELVILOR.App.Services;

/// <summary>
/// Egy kérés a cloud Light (v1/light/process) felé: WAV → MP3 → transcribe + refine.
/// </summary>
public sealed class GeminiCloudLightService
{
    /// <summary>
    /// One HttpClient is shared by all instances, and its 180 second timeout bounds each whole
    /// request, audio upload included.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(180) };

    /// <summary>
    /// Snake-case naming maps reply fields such as PossiblyIncomplete to possibly_incomplete. The
    /// anonymous payload already uses snake-case names, and null members such as an unknown
    /// duration are left out of the request.
    /// </summary>
    static readonly JsonSerializerOptions ProxyJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Shape of the server's JSON reply. Every member may be absent; a missing ok reads as false.
    /// </summary>
    sealed class LightProcessResponse
    {
        public bool Ok { get; set; }
        public string? Error { get; set; }
        public string? Text { get; set; }
        public long? ServerElapsedMs { get; set; }
        public string? FinishReason { get; set; }
        public bool? PossiblyIncomplete { get; set; }
        public string? ModelUsed { get; set; }
        public bool? Fallback { get; set; }
    }

    public async Task<CloudLightResult> ProcessAsync(
        string wavPath,
        Config.ProfileHotkeyBinding profile,
        Config.AppConfig config,
        CancellationToken ct)
    {
        // Both checks run before any work, so a blocked or silent recording throws before any
        // encoding or network traffic.
        PrivacyCloudGate.ThrowIfBlocked(config, "cloud transcription");
        CloudLightSpeechGuard.EnsureHasSpeech(wavPath);

        var totalSw = Stopwatch.StartNew();
        // Is 0 when the WAV can't be read, and the request then leaves out the duration field.
        var audioDurationMs = MeasureWavDurationMs(wavPath);
        // The MP3 name comes from the WAV's file name, so two sessions whose WAVs share a name
        // also share this temporary path.
        var mp3Path = Path.Combine(AppPaths.Temp, "session_" + Path.GetFileNameWithoutExtension(wavPath) + ".mp3");
        var encodeSw = Stopwatch.StartNew();
        try
        {
            WavToMp3Encoder.EncodeToMp3(wavPath, mp3Path, 96);
        }
        catch (Exception ex)
        {
            // Encoder failures are rewrapped with a Hungarian message like the other errors here,
            // and the original is kept as the inner exception.
            throw new InvalidOperationException("MP3 kódolás sikertelen: " + ex.Message, ex);
        }
        finally
        {
            encodeSw.Stop();
        }

        byte[] mp3Bytes;
        try
        {
            mp3Bytes = await File.ReadAllBytesAsync(mp3Path, ct);
        }
        finally
        {
            // The temporary MP3 is removed whether or not the read succeeded; a failed delete is
            // ignored.
            try { File.Delete(mp3Path); } catch { }
        }

        // An empty file means the encoding produced no audio, so this raises an error instead of
        // sending it.
        if (mp3Bytes.Length == 0)
            throw new InvalidOperationException("MP3 fájl üres.");

        var apiSw = Stopwatch.StartNew();
        string text;
        bool possiblyIncomplete;
        try
        {
            (text, possiblyIncomplete) = await CallProxyAsync(mp3Bytes, audioDurationMs, profile, config, ct);
        }
        finally
        {
            apiSw.Stop();
        }

        totalSw.Stop();
        // Total starts after the two checks, so it covers duration measurement, encoding, file
        // read and the API call. For example: encode 120 ms and API 2400 ms inside a total of 2600
        // ms.
        var timing = new CloudLightTiming(
            audioDurationMs,
            encodeSw.ElapsedMilliseconds,
            apiSw.ElapsedMilliseconds,
            totalSw.ElapsedMilliseconds);
        AppLogger.Info($"Cloud Light timing: audio={audioDurationMs}ms, encode={timing.EncodeMs}ms, " +
                       $"api={timing.ApiMs}ms, total={timing.TotalMs}ms, mp3={mp3Bytes.Length} bytes");
        return new CloudLightResult(text, timing, possiblyIncomplete);
    }

    static async Task<(string Text, bool PossiblyIncomplete)> CallProxyAsync(
        byte[] mp3Bytes,
        int audioDurationMs,
        Config.ProfileHotkeyBinding profile,
        Config.AppConfig config,
        CancellationToken ct)
    {
        // Trailing slashes are trimmed so that appending /v1/light/process never gives a double
        // slash. A missing base address fails before any license lookup.
        var baseUrl = config.Api.BaseUrl?.TrimEnd('/');
        if (string.IsNullOrWhiteSpace(baseUrl))
            throw new InvalidOperationException("Nincs API cím (Cloud Light).");

        var licenseKey = UserLicenseStore.LoadKey();
        if (string.IsNullOrWhiteSpace(licenseKey))
            throw new InvalidOperationException("Nincs licenckulcs (Cloud Light).");

        var machineId = MachineIdProvider.GetOrCreate();
        var mode = Config.CloudLightFeature.ResolveMode(profile);
        var style = RefinePrompts.NormalizeStyle(config.Ai.Style);
        var cloudModel = Config.CloudModelDefaults.Normalize(config.Ai.CloudModel);
        // Base64 makes the audio about a third larger: 30,000 MP3 bytes become 40,000 characters.
        var audioBase64 = Convert.ToBase64String(mp3Bytes);
        const string mimeType = "audio/mpeg";

        // audio_duration_ms turns null, and so is left out, when the measured duration is zero or
        // negative.
        var payload = new
        {
            license_key = licenseKey,
            machine_id = machineId,
            mode,
            style,
            cloud_model = cloudModel,
            audio_base64 = audioBase64,
            audio_mime_type = mimeType,
            audio_duration_ms = audioDurationMs <= 0 ? (int?)null : audioDurationMs
        };

        AppLogger.Info($"Cloud Light request: mode={mode}, style={style}, model={cloudModel}, " +
                       $"mp3={mp3Bytes.Length}b, audioMs={audioDurationMs}");
        using var response = await Http.PostAsJsonAsync($"{baseUrl}/v1/light/process", payload, ProxyJsonOptions, ct);

        // The body is parsed before the status check so that a server error code can be reported
        // even on a failed status. Unparsable JSON just leaves body null.
        var json = await response.Content.ReadAsStringAsync(ct);
        LightProcessResponse? body;
        try
        {
            body = JsonSerializer.Deserialize<LightProcessResponse>(json, ProxyJsonOptions);
        }
        catch
        {
            body = null;
        }

        // On a failed status the server's error code is described if present; otherwise the
        // numeric status is, for example "HTTP 502".
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException(CloudErrorText.Describe(body?.Error ?? $"HTTP {(int)response.StatusCode}"));

        // A success status still fails when ok is false or the text is blank. cloud_light_empty is
        // the code used when the server sent none.
        if (body == null || !body.Ok || string.IsNullOrWhiteSpace(body.Text))
            throw new InvalidOperationException(CloudErrorText.Describe(body?.Error ?? "cloud_light_empty"));

        if (!string.IsNullOrWhiteSpace(body.FinishReason))
            AppLogger.Info($"Cloud Light finishReason={body.FinishReason}");

        if (body.Fallback == true)
            AppLogger.Info($"Cloud Light answered by fallback model {body.ModelUsed} (server: primary slow or unavailable)");

        var text = body.Text.Trim();
        // Hard guard: a model that treats the user's words as "instructions" and answers as an
        // assistant surfaces here with an honest failure, instead of pasting the assistant letter
        // as if it were the user's dictation.
        CloudLightSpeechGuard.RejectIfMetaAssistantReply(text);
        // The mode is resolved again from the profile, and only translate_hu_en output goes
        // through the Hungarian-output check.
        if (Config.CloudLightFeature.ResolveMode(profile) == "translate_hu_en")
            TranslateOutputGuard.RejectIfHungarianOutput(text);

        // Only an explicit true counts; a missing flag is read as a complete transcript.
        var possiblyIncomplete = body.PossiblyIncomplete == true;
        if (possiblyIncomplete)
        {
            AppLogger.Warn($"Cloud Light transcript possibly incomplete ({text.Length} chars, audio={audioDurationMs}ms)");
        }

        return (text, possiblyIncomplete);
    }

    /// <summary>
    /// For example, a TotalTime of 2345.6 ms rounds to 2346. Any read error gives 0 instead of
    /// throwing.
    /// </summary>
    static int MeasureWavDurationMs(string wavPath)
    {
        try
        {
            using var reader = new AudioFileReader(wavPath);
            return (int)Math.Round(reader.TotalTime.TotalMilliseconds);
        }
        catch
        {
            return 0;
        }
    }
}
