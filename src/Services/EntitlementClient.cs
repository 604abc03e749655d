/*
 * Sends licensing, trial, move, referral, review and legal-acceptance requests to the configured
 * API and interprets the replies. Each public method builds an anonymous JSON body, usually from
 * the machine id and hardware fingerprint and sometimes the stored license key. It posts that body
 * through TryPost, which turns a missing base URL, a transport failure, a non-2xx status or an
 * unreadable body into a plain false. Successful entitlement replies go to PersistSuccess, which
 * writes them to UserLicenseStore. Server error codes are translated by MapApiError or
 * MapMoveError into keys for the caller.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using SELVILOR.App.Config;

namespace SELVILOR.App.Services;

public static class EntitlementClient
{
    /// <summary>
    /// One client is shared by every request from this class. A request that exceeds the 45-second
    /// timeout raises TaskCanceledException, which TryPost catches and reports as false.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(45) };

    /// <summary>
    /// One reply shape for every entitlement endpoint; a field the endpoint does not send stays
    /// null or false. Only CompleteMove reads Licenses and Moved.
    /// </summary>
    internal sealed class EntitlementApiResponse
    {
        [JsonPropertyName("ok")]
        public bool Ok { get; set; }

        [JsonPropertyName("error")]
        public string? Error { get; set; }

        [JsonPropertyName("entitlement_id")]
        public string? EntitlementId { get; set; }

        [JsonPropertyName("support_id")]
        public string? SupportId { get; set; }

        [JsonPropertyName("plan")]
        public string? Plan { get; set; }

        [JsonPropertyName("expires_at_utc")]
        public DateTimeOffset? ExpiresAtUtc { get; set; }

        [JsonPropertyName("offline_token")]
        public string? OfflineToken { get; set; }

        [JsonPropertyName("offline_valid_until_utc")]
        public DateTimeOffset? OfflineValidUntilUtc { get; set; }

        [JsonPropertyName("trial_extend_reason")]
        public string? TrialExtendReason { get; set; }

        [JsonPropertyName("licenses")]
        public List<MoveLicenseApiItem>? Licenses { get; set; }

        [JsonPropertyName("moved")]
        public bool Moved { get; set; }
    }

    /// <summary>
    /// A candidate license listed in a failed move-complete reply; CompleteMove copies each one
    /// into a MoveLicenseChoice.
    /// </summary>
    internal sealed class MoveLicenseApiItem
    {
        [JsonPropertyName("support_id")]
        public string? SupportId { get; set; }

        [JsonPropertyName("plan")]
        public string? Plan { get; set; }

        [JsonPropertyName("expires_at_utc")]
        public DateTimeOffset? ExpiresAtUtc { get; set; }
    }

    /// <summary>
    /// There are three outcomes: no usable reply gives license_check_failed, a reply with ok false
    /// gives the mapped server error, and ok true saves the entitlement and returns true.
    /// </summary>
    public static bool TryRecoverDevice(AppConfig config, out string errorKey)
    {
        errorKey = null;
        if (!TryPost<EntitlementApiResponse>(config, "/v1/entitlement/recover-device", BuildDeviceBody(), out var resp))
        {
            errorKey = "license_check_failed";
            return false;
        }

        if (resp?.Ok != true)
        {
            errorKey = MapApiError(resp?.Error);
            return false;
        }

        PersistSuccess(resp!);
        return true;
    }

    /// <summary>
    /// Returns true only when the server answers with ok false and error trial_already_used. An
    /// unreachable server, an ok reply or any other error all give false.
    /// </summary>
    public static bool IsTrialUsedOnDevice(AppConfig config)
    {
        if (!TryPost<EntitlementApiResponse>(config, "/v1/entitlement/trial-check", BuildDeviceBody(), out var resp))
        {
            return false;
        }

        if (resp?.Ok != true)
        {
            return resp?.Error == "trial_already_used";
        }

        return false;
    }

    /// <summary>
    /// Follows the same three-way outcome as TryRecoverDevice, against the trial-start endpoint.
    /// </summary>
    public static bool TryStartTrial(AppConfig config, out string errorKey)
    {
        errorKey = null;
        if (!TryPost<EntitlementApiResponse>(config, "/v1/entitlement/trial-start", BuildDeviceBody(), out var resp))
        {
            errorKey = "license_check_failed";
            return false;
        }

        if (resp?.Ok != true)
        {
            errorKey = MapApiError(resp?.Error);
            return false;
        }

        PersistSuccess(resp!);
        return true;
    }

    /// <summary>
    /// The license key is sent whatever its value, since no profile check is made here. status is
    /// filled only when the reply says ok.
    /// </summary>
    public static bool TryGetReferralMe(AppConfig config, out ReferralMeResponse? status)
    {
        status = null;
        var profile = UserLicenseStore.LoadProfile();
        var body = new
        {
            machine_id = MachineIdProvider.GetOrCreate(),
            device_fingerprint = HardwareFingerprint.Compute(),
            license_key = profile.LicenseKey
        };

        if (!TryPost(config, "/v1/referral/me", body, out ReferralMeResponse? resp))
        {
            return false;
        }

        if (resp?.Ok != true)
        {
            return false;
        }

        status = resp;
        return true;
    }

    public static bool TryGetReviewMe(AppConfig config, out ReviewMeResponse? status)
    {
        status = null;
        var profile = UserLicenseStore.LoadProfile();
        var body = new
        {
            machine_id = MachineIdProvider.GetOrCreate(),
            device_fingerprint = HardwareFingerprint.Compute(),
            license_key = profile.LicenseKey
        };

        if (!TryPost(config, "/v1/reviews/me", body, out ReviewMeResponse? resp))
        {
            return false;
        }

        if (resp?.Ok != true)
        {
            return false;
        }

        status = resp;
        return true;
    }

    /// <summary>
    /// stars is passed through unchecked. Unlike the status calls, the reply is handed back even
    /// when Ok is false, so the caller can read Error. response stays null only when TryPost fails.
    /// </summary>
    public static bool TrySubmitReview(AppConfig config, int stars, string? bodyText, out ReviewSubmitResponse? response)
    {
        response = null;
        var profile = UserLicenseStore.LoadProfile();
        var body = new
        {
            machine_id = MachineIdProvider.GetOrCreate(),
            device_fingerprint = HardwareFingerprint.Compute(),
            license_key = profile.LicenseKey,
            stars,
            body = bodyText
        };

        if (!TryPost(config, "/v1/reviews", body, out ReviewSubmitResponse? resp))
        {
            return false;
        }

        response = resp;
        return resp?.Ok ?? false;
    }

    /// <summary>
    /// error carries the server's raw error string, not a mapped key. It stays null when the
    /// request itself fails.
    /// </summary>
    public static bool TrySubmitLegalAcceptance(AppConfig config, LegalAcceptanceConfig legal, string? language, out string? error)
    {
        error = null;
        var profile = UserLicenseStore.LoadProfile();
        var body = new
        {
            machine_id = MachineIdProvider.GetOrCreate(),
            device_fingerprint = HardwareFingerprint.Compute(),
            license_key = profile.LicenseKey,
            eula_version = legal.EulaVersion,
            privacy_version = legal.PrivacyVersion,
            third_party_version = legal.ThirdPartyVersion,
            accepted_at_utc = legal.AcceptedAtUtc,
            language,
            app_version = AppBranding.Version,
            marketing_opt_out = legal.MarketingOptOut
        };

        if (!TryPost(config, "/v1/legal/acceptance", body, out LegalAcceptanceApiResponse? resp))
        {
            return false;
        }

        error = resp?.Error;
        return resp?.Ok ?? false;
    }

    /// <summary>
    /// The result and reply are discarded. TryPost already absorbs network and parse errors, so the
    /// catch only logs the type name of anything else thrown while building the body or posting.
    /// </summary>
    public static void TryClaimReferral(AppConfig config)
    {
        try
        {
            _ = TryPost<object>(config, "/v1/referral/claim", BuildDeviceBody(), out _);
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Referral claim failed (best-effort, ignored): " + ex.GetType().Name);
        }
    }

    /// <summary>
    /// Checks that the profile is an entitlement profile with a license key before any network
    /// call, so a missing key never reaches the server.
    /// </summary>
    public static bool TryExtendTrial(AppConfig config, string reason, out string? errorKey)
    {
        errorKey = null;
        var profile = UserLicenseStore.LoadProfile();
        if (!profile.IsEntitlement || string.IsNullOrWhiteSpace(profile.LicenseKey))
        {
            errorKey = "license_key_required";
            return false;
        }

        var body = new
        {
            license_key = profile.LicenseKey,
            machine_id = MachineIdProvider.GetOrCreate(),
            device_fingerprint = HardwareFingerprint.Compute(),
            reason
        };

        if (!TryPost<EntitlementApiResponse>(config, "/v1/entitlement/trial-extend", body, out var resp))
        {
            errorKey = "license_check_failed";
            return false;
        }

        if (resp?.Ok != true)
        {
            errorKey = MapApiError(resp?.Error);
            return false;
        }

        PersistSuccess(resp!);
        return true;
    }

    /// <summary>
    /// Checks the license against the server, saving the reply on success.
    /// </summary>
    public static bool TryResolve(AppConfig config, out string? errorKey)
    {
        errorKey = null;
        var profile = UserLicenseStore.LoadProfile();
        if (!profile.IsEntitlement || string.IsNullOrWhiteSpace(profile.LicenseKey))
        {
            errorKey = "license_key_required";
            return false;
        }

        var body = new
        {
            license_key = profile.LicenseKey,
            machine_id = MachineIdProvider.GetOrCreate(),
            device_fingerprint = HardwareFingerprint.Compute()
        };

        if (!TryPost<EntitlementApiResponse>(config, "/v1/entitlement/resolve", body, out var resp))
        {
            // The offline grace fallback applies only when the server could not be reached or
            // read; an explicit ok false reply from the server is never overridden by grace.
            if (UserLicenseStore.TryGetOfflineGrace(profile.LicenseKey!, MachineIdProvider.GetOrCreate(), out _))
            {
                return true;
            }

            errorKey = "license_check_failed";
            return false;
        }

        if (resp?.Ok != true)
        {
            errorKey = MapApiError(resp?.Error);
            return false;
        }

        PersistSuccess(resp!);
        return true;
    }

    /// <summary>
    /// Needs no stored license. A failed request maps to move_network and server errors go through
    /// MapMoveError.
    /// </summary>
    public static bool TryRequestMoveCode(AppConfig config, string email, out string? errorKey)
    {
        errorKey = null;
        var body = new
        {
            machine_id = MachineIdProvider.GetOrCreate(),
            device_fingerprint = HardwareFingerprint.Compute(),
            email
        };

        if (!TryPost(config, "/v1/entitlement/move/request-code", body, out EntitlementApiResponse? resp))
        {
            errorKey = "move_network";
            return false;
        }

        if (resp?.Ok == true)
        {
            return true;
        }

        errorKey = MapMoveError(resp?.Error);
        return false;
    }

    /// <summary>
    /// On success the entitlement is saved and the reply's SupportId and Moved flag are returned.
    /// On a server error the listed licenses are returned as choices; for example, error
    /// choose_license with two licenses yields move_choose and a two-item list. supportId is sent
    /// as support_id.
    /// </summary>
    public static MoveOutcome CompleteMove(AppConfig config, string email, string code, string? supportId)
    {
        var body = new
        {
            machine_id = MachineIdProvider.GetOrCreate(),
            device_fingerprint = HardwareFingerprint.Compute(),
            email,
            code,
            support_id = supportId
        };

        if (!TryPost(config, "/v1/entitlement/move/complete", body, out EntitlementApiResponse? resp))
        {
            // A failed request still returns an empty choice list, never null.
            return new MoveOutcome(false, "move_network", null, Array.Empty<MoveLicenseChoice>(), false);
        }

        if (resp?.Ok == true)
        {
            PersistSuccess(resp);
            return new MoveOutcome(true, null, resp.SupportId, Array.Empty<MoveLicenseChoice>(), resp.Moved);
        }

        var licenses = resp?.Licenses?
            .Select(l => new MoveLicenseChoice(l.SupportId, l.Plan, l.ExpiresAtUtc))
            .ToList() ?? new List<MoveLicenseChoice>();
        return new MoveOutcome(false, MapMoveError(resp?.Error), resp?.SupportId, licenses, false);
    }

    /// <summary>
    /// Null or unrecognised codes give move_failed, so this never actually returns null.
    /// </summary>
    internal static string? MapMoveError(string? error) => error switch
    {
        "rate_limited" => "move_rate_limited",
        "invalid_email" => "move_invalid_email",
        "email_send_failed" => "move_email_failed",
        "code_invalid" => "move_code_invalid",
        "license_expired" => "move_license_expired",
        "license_not_movable" => "move_not_movable",
        "move_limit_reached" => "move_limit_reached",
        "device_has_subscription" => "move_device_has_subscription",
        "choose_license" => "move_choose",
        _ => "move_failed"
    };

    /// <summary>
    /// Builds a new body on each call, so the fingerprint is recomputed for every request.
    /// </summary>
    private static object? BuildDeviceBody()
    {
        return new
        {
            machine_id = MachineIdProvider.GetOrCreate(),
            device_fingerprint = HardwareFingerprint.Compute()
        };
    }

    internal static bool TryPost<T>(AppConfig config, string path, object? body, out T? response) where T : class
    {
        response = null;
        var baseUrl = config.Api.BaseUrl?.TrimEnd('/');
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            return false;
        }

        try
        {
            using var res = Http.PostAsJsonAsync(baseUrl + path, body, CloudLicenseClient.JsonOptions).ConfigureAwait(false)
                .GetAwaiter().GetResult();
            if (!res.IsSuccessStatusCode)
            {
                return false;
            }

            response = res.Content.ReadFromJsonAsync<T>(CloudLicenseClient.JsonOptions).ConfigureAwait(false)
                .GetAwaiter().GetResult();
            return response is not null;
        }
        catch (HttpRequestException) { }
        catch (TaskCanceledException) { }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            // Only deserialization problems are logged, and with the path; timeouts and transport
            // errors return false silently.
            AppLogger.Warn($"Entitlement {path}: unreadable response body ({ex.GetType().Name}).");
        }

        return false;
    }

    /// <summary>
    /// Saves nothing when the reply lacks a non-blank entitlement id, even if ok was true. The id
    /// is trimmed and bound to this machine's id together with the offline token and its validity.
    /// </summary>
    internal static void PersistSuccess(EntitlementApiResponse resp)
    {
        var id = resp.EntitlementId?.Trim();
        if (string.IsNullOrWhiteSpace(id))
        {
            return;
        }

        var machineId = MachineIdProvider.GetOrCreate();
        UserLicenseStore.SaveEntitlement(
            id,
            resp.SupportId,
            resp.Plan,
            resp.ExpiresAtUtc,
            machineId,
            resp.OfflineToken,
            resp.OfflineValidUntilUtc,
            resp.TrialExtendReason);
    }

    /// <summary>
    /// Some codes pass through unchanged and others are renamed. entitlement_disabled, null and any
    /// unknown code all become license_denied.
    /// </summary>
    private static string MapApiError(string? error) => error switch
    {
        "trial_already_used" => "trial_already_used",
        "trial_expired" => "trial_expired",
        "entitlement_bound_to_other_device" => "license_other_machine",
        "invalid_entitlement" => "license_invalid",
        "license_revoked" => "license_revoked",
        "license_expired" => "license_expired",
        "entitlement_disabled" => "license_denied",
        _ => "license_denied"
    };
}

/// <summary>
/// Reply from /v1/referral/me. TryGetReferralMe hands it out only when Ok is true.
/// </summary>
public sealed class ReferralMeResponse
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    [JsonPropertyName("error")]
    public string? Error { get; set; }

    [JsonPropertyName("support_id")]
    public string? SupportId { get; set; }

    [JsonPropertyName("link")]
    public string? Link { get; set; }

    [JsonPropertyName("required")]
    public int Required { get; set; }

    [JsonPropertyName("qualified")]
    public int Qualified { get; set; }

    [JsonPropertyName("reward_granted")]
    public bool RewardGranted { get; set; }

    [JsonPropertyName("reward_banked")]
    public bool RewardBanked { get; set; }

    [JsonPropertyName("expires_at_utc")]
    public DateTimeOffset? ExpiresAtUtc { get; set; }
}

/// <summary>
/// Reply from /v1/reviews/me. Stars is nullable, so a missing rating stays null rather than 0.
/// </summary>
public sealed class ReviewMeResponse
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    [JsonPropertyName("error")]
    public string? Error { get; set; }

    [JsonPropertyName("can_rate")]
    public bool CanRate { get; set; }

    [JsonPropertyName("already_submitted")]
    public bool AlreadySubmitted { get; set; }

    [JsonPropertyName("reward_granted")]
    public bool RewardGranted { get; set; }

    [JsonPropertyName("stars")]
    public int? Stars { get; set; }

    [JsonPropertyName("expires_at_utc")]
    public DateTimeOffset? ExpiresAtUtc { get; set; }
}

/// <summary>
/// Only Ok and Error are read, by TrySubmitLegalAcceptance.
/// </summary>
public sealed class LegalAcceptanceApiResponse
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    [JsonPropertyName("error")]
    public string? Error { get; set; }
}

/// <summary>
/// Reply from /v1/reviews. TrySubmitReview returns it whether or not Ok is set.
/// </summary>
public sealed class ReviewSubmitResponse
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    [JsonPropertyName("error")]
    public string? Error { get; set; }

    [JsonPropertyName("reward_granted")]
    public bool RewardGranted { get; set; }

    [JsonPropertyName("reward_days")]
    public int RewardDays { get; set; }

    [JsonPropertyName("expires_at_utc")]
    public DateTimeOffset? ExpiresAtUtc { get; set; }
}

/// <summary>
/// Matches monthly or yearly case-insensitively, so "Yearly" counts. Null or any other plan name
/// gives false.
/// </summary>
internal static class EntitlementPlanHelper
{
    public static bool IsPaidPlan(string? plan) =>
        string.Equals(plan, "monthly", StringComparison.OrdinalIgnoreCase)
        || string.Equals(plan, "yearly", StringComparison.OrdinalIgnoreCase);
}
