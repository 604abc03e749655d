using System.Text.Json.Serialization;

namespace SELVILOR.App.Services;

/// <summary>Body of /v1/billing/checkout-session. A null key lets the server bind the checkout to the device.</summary>
public sealed record CheckoutRequest(
    [property: JsonPropertyName("license_key")] string? LicenseKey,
    [property: JsonPropertyName("machine_id")] string MachineId,
    [property: JsonPropertyName("device_fingerprint")] string DeviceFingerprint,
    [property: JsonPropertyName("plan")] string Plan);

/// <summary>Body of /v1/billing/sync-subscription and /v1/billing/portal-session.</summary>
public sealed record SyncRequest(
    [property: JsonPropertyName("license_key")] string? LicenseKey,
    [property: JsonPropertyName("machine_id")] string MachineId,
    [property: JsonPropertyName("device_fingerprint")] string DeviceFingerprint);
