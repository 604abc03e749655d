/*
 * Implements the billing operations (subscription sync, checkout and customer portal) as blocking
 * HTTP calls to the configured licensing API. Each public method first reads the stored profile
 * for an entitlement key. If there is none, it tries device recovery, and checkout also tries
 * starting a trial, reloading the profile after each attempt. It then posts the key, machine id
 * and hardware fingerprint as JSON to a billing endpoint. Network, timeout and unreadable-body
 * failures return false with a string error key instead of throwing. On success, sync writes plan
 * and expiry back to the store, while checkout and portal open the returned URL through the shell.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using SELVILOR.App.Config;

namespace SELVILOR.App.Services;

/// <summary>Device-bound Stripe billing: checkout, customer portal and subscription sync.</summary>
public static class BillingClient
{
    /// <summary>
    /// One shared client serves every call; the 45 second timeout surfaces as
    /// TaskCanceledException, which each method maps to the same key as a network failure.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(45) };

    /// <summary>
    /// A null body or Ok false is treated as failure; Error carries the server's code, which
    /// MapApiError translates.
    /// </summary>
    private sealed class CheckoutApiResponse
    {
        [JsonPropertyName("ok")]
        public bool Ok { get; set; }

        [JsonPropertyName("error")]
        public string? Error { get; set; }

        [JsonPropertyName("checkout_url")]
        public string? CheckoutUrl { get; set; }
    }

    private sealed class PortalApiResponse
    {
        [JsonPropertyName("ok")]
        public bool Ok { get; set; }

        [JsonPropertyName("error")]
        public string? Error { get; set; }

        [JsonPropertyName("portal_url")]
        public string? PortalUrl { get; set; }
    }

    /// <summary>
    /// ExpiresAtUtc stays null when the field is absent and is passed on unchanged to
    /// UpdatePlanAndExpiry.
    /// </summary>
    private sealed class SyncApiResponse
    {
        [JsonPropertyName("ok")]
        public bool Ok { get; set; }

        [JsonPropertyName("error")]
        public string? Error { get; set; }

        [JsonPropertyName("plan")]
        public string? Plan { get; set; }

        [JsonPropertyName("expires_at_utc")]
        public DateTimeOffset? ExpiresAtUtc { get; set; }
    }

    /// <summary>
    /// Returns true only after the server answers ok and the store is updated; errorKey is null in
    /// that case and set on every false return.
    /// </summary>
    public static bool TrySyncSubscription(AppConfig config, out string? errorKey)
    {
        errorKey = null;
        var profile = UserLicenseStore.LoadProfile();
#pragma warning disable CS0618
        var key = profile.IsEntitlement ? profile.LicenseKey?.Trim() : null;
#pragma warning restore CS0618
        if (string.IsNullOrWhiteSpace(key))
            EntitlementClient.TryRecoverDevice(config, out _);

        profile = UserLicenseStore.LoadProfile();
#pragma warning disable CS0618
        key = profile.IsEntitlement ? profile.LicenseKey?.Trim() : null;
#pragma warning restore CS0618

        // A blank key becomes null, so the request is still sent and the device is identified only
        // by machine id and fingerprint.
        var request = new SyncRequest(
            string.IsNullOrWhiteSpace(key) ? null : key,
            MachineIdProvider.GetOrCreate(),
            HardwareFingerprint.Compute());

        // Trimming the trailing slash keeps the path from doubling; a base ending in "/api/"
        // becomes "/api", giving "/api/v1/billing/sync-subscription".
        var baseUrl = config.Api.BaseUrl?.TrimEnd('/');
        // This check runs only after recovery and fingerprinting, so a missing base URL is
        // detected late but still returns before any request.
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            errorKey = "license_api_missing";
            return false;
        }

        try
        {
            // Blocks the calling thread on the async call; ConfigureAwait(false) keeps the
            // continuation off the caller's synchronization context.
            using var response = Http.PostAsJsonAsync(
                    $"{baseUrl}/v1/billing/sync-subscription",
                    request,
                    CloudLicenseClient.JsonOptions)
                .ConfigureAwait(false)
                .GetAwaiter()
                .GetResult();

            // A non-success status is reported with a generic key without reading the body, so
            // server error codes on such responses are not mapped.
            if (!response.IsSuccessStatusCode)
            {
                errorKey = "subscribe_sync_failed";
                return false;
            }

            var body = response.Content
                .ReadFromJsonAsync<SyncApiResponse>(CloudLicenseClient.JsonOptions)
                .ConfigureAwait(false)
                .GetAwaiter()
                .GetResult();
            // The null-conditional check covers both a null body and Ok false; on this path Error
            // may be null, which the mapper sends to its default key.
            if (body?.Ok != true)
            {
                errorKey = MapSyncApiError(body?.Error);
                return false;
            }

            // The body is non-null here because Ok was true.
            UserLicenseStore.UpdatePlanAndExpiry(body.Plan, body.ExpiresAtUtc);
            return true;
        }
        catch (HttpRequestException)
        {
            errorKey = "license_check_failed";
            return false;
        }
        catch (TaskCanceledException)
        {
            errorKey = "license_check_failed";
            return false;
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or NotSupportedException)
        {
            AppLogger.Warn($"Billing: unreadable response body ({ex.GetType().Name}).");
            errorKey = "license_check_failed";
            return false;
        }
    }

    /// <summary>
    /// The plan string is sent without any local check; an unknown plan comes back as invalid_plan
    /// and maps to subscribe_not_available.
    /// </summary>
    public static bool TryOpenCheckout(AppConfig config, string plan, out string? errorKey)
    {
        errorKey = null;
        var profile = UserLicenseStore.LoadProfile();
#pragma warning disable CS0618
        var key = profile.IsEntitlement ? profile.LicenseKey?.Trim() : null;
#pragma warning restore CS0618
        if (string.IsNullOrWhiteSpace(key))
            EntitlementClient.TryRecoverDevice(config, out _);

        profile = UserLicenseStore.LoadProfile();
#pragma warning disable CS0618
        key = profile.IsEntitlement ? profile.LicenseKey?.Trim() : null;
#pragma warning restore CS0618
        if (string.IsNullOrWhiteSpace(key))
        {
            // When recovery leaves no key, starting a trial is the second fallback; if that also
            // yields none, checkout proceeds with a null key.
            EntitlementClient.TryStartTrial(config, out _);
            profile = UserLicenseStore.LoadProfile();
#pragma warning disable CS0618
            key = profile.IsEntitlement ? profile.LicenseKey?.Trim() : null;
#pragma warning restore CS0618
        }

        var request = new CheckoutRequest(
            string.IsNullOrWhiteSpace(key) ? null : key,
            MachineIdProvider.GetOrCreate(),
            HardwareFingerprint.Compute(),
            plan);

        var baseUrl = config.Api.BaseUrl?.TrimEnd('/');
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            errorKey = "license_api_missing";
            return false;
        }

        try
        {
            using var response = Http.PostAsJsonAsync(
                    $"{baseUrl}/v1/billing/checkout-session",
                    request,
                    CloudLicenseClient.JsonOptions)
                .ConfigureAwait(false)
                .GetAwaiter()
                .GetResult();

            if (!response.IsSuccessStatusCode)
            {
                errorKey = "subscribe_checkout_failed";
                return false;
            }

            var body = response.Content
                .ReadFromJsonAsync<CheckoutApiResponse>(CloudLicenseClient.JsonOptions)
                .ConfigureAwait(false)
                .GetAwaiter()
                .GetResult();
            // A successful response with an empty checkout URL is also a failure; with a null
            // Error it maps to subscribe_checkout_failed.
            if (body?.Ok != true || string.IsNullOrWhiteSpace(body.CheckoutUrl))
            {
                errorKey = MapApiError(body?.Error);
                return false;
            }

            // UseShellExecute is needed for a URL to be opened by its registered handler rather
            // than treated as an executable path.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(body.CheckoutUrl)
            {
                UseShellExecute = true
            });
            return true;
        }
        catch (HttpRequestException)
        {
            errorKey = "license_check_failed";
            return false;
        }
        catch (TaskCanceledException)
        {
            errorKey = "license_check_failed";
            return false;
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or NotSupportedException)
        {
            AppLogger.Warn($"Billing: unreadable response body ({ex.GetType().Name}).");
            errorKey = "license_check_failed";
            return false;
        }
    }

    /// <summary>
    /// Sends the same request shape as sync but, unlike checkout, does not try starting a trial.
    /// </summary>
    public static bool TryOpenCustomerPortal(AppConfig config, out string? errorKey)
    {
        errorKey = null;
        var profile = UserLicenseStore.LoadProfile();
#pragma warning disable CS0618
        var key = profile.IsEntitlement ? profile.LicenseKey?.Trim() : null;
#pragma warning restore CS0618
        if (string.IsNullOrWhiteSpace(key))
            EntitlementClient.TryRecoverDevice(config, out _);

        profile = UserLicenseStore.LoadProfile();
#pragma warning disable CS0618
        key = profile.IsEntitlement ? profile.LicenseKey?.Trim() : null;
#pragma warning restore CS0618

        var request = new SyncRequest(
            string.IsNullOrWhiteSpace(key) ? null : key,
            MachineIdProvider.GetOrCreate(),
            HardwareFingerprint.Compute());

        var baseUrl = config.Api.BaseUrl?.TrimEnd('/');
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            errorKey = "license_api_missing";
            return false;
        }

        try
        {
            using var response = Http.PostAsJsonAsync(
                    $"{baseUrl}/v1/billing/portal-session",
                    request,
                    CloudLicenseClient.JsonOptions)
                .ConfigureAwait(false)
                .GetAwaiter()
                .GetResult();

            if (!response.IsSuccessStatusCode)
            {
                errorKey = "settings_portal_failed";
                return false;
            }

            var body = response.Content
                .ReadFromJsonAsync<PortalApiResponse>(CloudLicenseClient.JsonOptions)
                .ConfigureAwait(false)
                .GetAwaiter()
                .GetResult();
            // As with checkout, a missing portal URL counts as failure even when Ok is true.
            if (body?.Ok != true || string.IsNullOrWhiteSpace(body.PortalUrl))
            {
                errorKey = MapPortalApiError(body?.Error);
                return false;
            }

            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(body.PortalUrl)
            {
                UseShellExecute = true
            });
            return true;
        }
        catch (HttpRequestException)
        {
            errorKey = "license_check_failed";
            return false;
        }
        catch (TaskCanceledException)
        {
            errorKey = "license_check_failed";
            return false;
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or NotSupportedException)
        {
            AppLogger.Warn($"Billing: unreadable response body ({ex.GetType().Name}).");
            errorKey = "license_check_failed";
            return false;
        }
    }

    /// <summary>
    /// Several server codes collapse into subscribe_not_available, and unknown or null codes fall
    /// through to subscribe_checkout_failed.
    /// </summary>
    internal static string MapApiError(string? error) =>
        error switch
        {
            "billing_disabled" => "subscribe_not_available",
            "invalid_plan" => "subscribe_not_available",
            "price_not_configured" => "subscribe_not_available",
            "subscription_already_active" => "subscribe_already_active",
            "license_revoked" => "subscribe_license_revoked",
            "invalid_entitlement" => "license_invalid",
            "entitlement_bound_to_other_device" => "license_other_machine",
            _ => "subscribe_checkout_failed"
        };

    /// <summary>
    /// The sync mapper differs from the checkout one: no_active_subscription becomes
    /// subscribe_not_paid, and its default is subscribe_sync_failed.
    /// </summary>
    private static string MapSyncApiError(string? error) =>
        error switch
        {
            "billing_disabled" => "subscribe_not_available",
            "no_active_subscription" => "subscribe_not_paid",
            "unknown_plan" => "subscribe_not_available",
            "invalid_entitlement" => "license_invalid",
            "entitlement_bound_to_other_device" => "license_other_machine",
            "server_misconfigured" => "subscribe_not_available",
            _ => "subscribe_sync_failed"
        };

    /// <summary>
    /// no_stripe_customer maps to settings_portal_unavailable, while unknown or null codes give
    /// settings_portal_failed.
    /// </summary>
    private static string MapPortalApiError(string? error) =>
        error switch
        {
            "billing_disabled" => "subscribe_not_available",
            "no_stripe_customer" => "settings_portal_unavailable",
            "invalid_entitlement" => "license_invalid",
            "entitlement_bound_to_other_device" => "license_other_machine",
            "server_misconfigured" => "subscribe_not_available",
            _ => "settings_portal_failed"
        };
}
