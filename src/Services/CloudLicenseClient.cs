using System.Text.Json;
using SELVILOR.App.Config;

namespace SELVILOR.App.Services;

/// <summary>
/// The licence check: asks the server whether this device may run, from whatever it holds (an
/// entitlement, a typed licence key, or nothing). The startup gate and AppHost's periodic recheck
/// both decide from it.
/// </summary>
public static class CloudLicenseClient
{
    /// <summary>
    /// Shared by the licence and billing clients; the names on the wire come from each type's
    /// JsonPropertyName attributes or the anonymous bodies' snake_case member names.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// True only when the server confirms a licence for this device now, or, for a stored
    /// entitlement, within its offline grace when the server cannot be reached. Otherwise false
    /// with a caption key: "license_check_failed", "license_api_missing" and
    /// "license_offline_expired" mean the server gave no answer; the rest are its refusals.
    /// Blocks until the server answers.
    /// </summary>
    public static bool EnsureLicensed(AppConfig config, out string? errorKey)
    {
        var profile = UserLicenseStore.LoadProfile();
        if (profile.IsEntitlement)
        {
            if (EntitlementClient.TryResolve(config, out errorKey))
                return true;
            // A device that had an offline licence hears that its offline period ran out.
            if (errorKey == "license_check_failed" && !string.IsNullOrWhiteSpace(profile.OfflineToken))
                errorKey = "license_offline_expired";
            return false;
        }

        if (!string.IsNullOrWhiteSpace(profile.LicenseKey))
            return TryActivateKey(config, profile.LicenseKey!.Trim(), out errorKey);

        // Nothing stored: the server may still know this device from an earlier install.
        if (!EntitlementClient.TryRecoverDevice(config, out var recoverError))
        {
            errorKey = recoverError;
            return false;
        }

        // An ok answer counts only when it left an entitlement behind.
        if (UserLicenseStore.LoadProfile().IsEntitlement)
        {
            errorKey = null;
            return true;
        }

        errorKey = "license_not_activated";
        return false;
    }

    /// <summary>
    /// Activates a typed licence key on this device; the server answers with the entitlement it
    /// becomes, which replaces the key in the store.
    /// </summary>
    private static bool TryActivateKey(AppConfig config, string key, out string? errorKey)
    {
        if (string.IsNullOrWhiteSpace(config.Api.BaseUrl?.TrimEnd('/')))
        {
            errorKey = "license_api_missing";
            return false;
        }

        var body = new
        {
            license_key = key,
            machine_id = MachineIdProvider.GetOrCreate(),
            device_fingerprint = HardwareFingerprint.Compute()
        };

        // Like the entitlement calls, no answer (a failure, a non-2xx status, an unreadable body)
        // is "license_check_failed".
        if (!EntitlementClient.TryPost<EntitlementClient.EntitlementApiResponse>(config, "/v1/license/activate", body, out var resp))
        {
            errorKey = "license_check_failed";
            return false;
        }

        if (resp!.Ok != true || string.IsNullOrWhiteSpace(resp.EntitlementId))
        {
            errorKey = MapApiError(resp.Error);
            return false;
        }

        EntitlementClient.PersistSuccess(resp);
        errorKey = null;
        return true;
    }

    /// <summary>The server's refusal codes as captions; null and unknown codes are "license_denied".</summary>
    private static string MapApiError(string? error) => error switch
    {
        "trial_expired" => "trial_expired",
        "entitlement_bound_to_other_device" => "license_other_machine",
        "invalid_entitlement" => "license_invalid",
        "license_revoked" => "license_revoked",
        "license_expired" => "license_expired",
        _ => "license_denied"
    };
}
