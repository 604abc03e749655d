using System.Text.Json;
using System.Text.Json.Serialization;

namespace SELVILOR.App.Services;

/// <summary>
/// The licence this device holds, as the server last confirmed it. Either a licence key the user
/// typed (IsEntitlement false, Plan unknown until the server activates it) or an entitlement the
/// server issued (trial, subscription, moved or recovered licence), whose id is the licence key.
/// </summary>
public sealed class LicenseProfile
{
    [JsonPropertyName("license_key")]
    public string? LicenseKey { get; set; }

    [JsonPropertyName("is_entitlement")]
    public bool IsEntitlement { get; set; }

    [JsonPropertyName("support_id")]
    public string? SupportId { get; set; }

    [JsonPropertyName("plan")]
    public string? Plan { get; set; }

    [JsonPropertyName("expires_at_utc")]
    public DateTimeOffset? ExpiresAtUtc { get; set; }

    /// <summary>The machine id the entitlement was stored for.</summary>
    [JsonPropertyName("machine_id")]
    public string? MachineId { get; set; }

    /// <summary>Issued by the server with an entitlement; without it there is no offline use.</summary>
    [JsonPropertyName("offline_token")]
    public string? OfflineToken { get; set; }

    [JsonPropertyName("offline_valid_until_utc")]
    public DateTimeOffset? OfflineValidUntilUtc { get; set; }

    [JsonPropertyName("trial_extend_reason")]
    public string? TrialExtendReason { get; set; }

    /// <summary>When the server last confirmed the entitlement.</summary>
    [JsonPropertyName("verified_at_utc")]
    public DateTimeOffset? VerifiedAtUtc { get; set; }
}

/// <summary>
/// Keeps the <see cref="LicenseProfile"/> in user/license.json under the data root. Only the
/// licence clients write it, from server answers; the one exception is a key the user types,
/// which counts for nothing until the server activates it.
/// </summary>
public static class UserLicenseStore
{
    /// <summary>
    /// The longest the app runs without reaching the server after its last confirmation, whatever
    /// the token says (license_offline_expired names the three days).
    /// </summary>
    internal static readonly TimeSpan MaxOfflineGrace = TimeSpan.FromDays(3);

    private static readonly object Gate = new();

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private static string FilePath => Path.Combine(AppPaths.UserData, "license.json");

    /// <summary>An empty profile when nothing is stored or the file is unreadable.</summary>
    public static LicenseProfile LoadProfile()
    {
        lock (Gate)
        {
            try
            {
                if (File.Exists(FilePath))
                    return JsonSerializer.Deserialize<LicenseProfile>(File.ReadAllText(FilePath), Json) ?? new LicenseProfile();
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
            {
                AppLogger.Warn($"Licence profile unreadable ({ex.GetType().Name}); treated as none.");
            }

            return new LicenseProfile();
        }
    }

    /// <summary>The key sent with cloud and licence calls; null when the device holds none.</summary>
    public static string? LoadKey()
    {
        var key = LoadProfile().LicenseKey?.Trim();
        return string.IsNullOrEmpty(key) ? null : key;
    }

    /// <summary>Stores a key the user typed, replacing whatever was stored; the next check activates it.</summary>
    public static void SaveKey(string key) => Save(new LicenseProfile { LicenseKey = key.Trim() });

    public static void SaveEntitlement(
        string entitlementId,
        string? supportId,
        string? plan,
        DateTimeOffset? expiresAtUtc,
        string machineId,
        string? offlineToken,
        DateTimeOffset? offlineValidUntilUtc,
        string? trialExtendReason)
    {
        Save(new LicenseProfile
        {
            LicenseKey = entitlementId,
            IsEntitlement = true,
            SupportId = supportId,
            Plan = plan,
            ExpiresAtUtc = expiresAtUtc,
            MachineId = machineId,
            OfflineToken = offlineToken,
            OfflineValidUntilUtc = offlineValidUntilUtc,
            TrialExtendReason = trialExtendReason,
            VerifiedAtUtc = DateTimeOffset.UtcNow,
        });
    }

    /// <summary>Applies a subscription sync's plan and expiry; everything else stays.</summary>
    public static void UpdatePlanAndExpiry(string? plan, DateTimeOffset? expiresAtUtc)
    {
        lock (Gate)
        {
            var profile = LoadProfile();
            profile.Plan = plan;
            profile.ExpiresAtUtc = expiresAtUtc;
            Save(profile);
        }
    }

    /// <summary>
    /// True only for a stored entitlement with this key and machine id that carries a
    /// server-issued offline token still inside both its own validity and the three days after the
    /// last confirmation. A device that never had a licence confirmed has no token, so it gets none.
    /// </summary>
    public static bool TryGetOfflineGrace(string licenseKey, string machineId, out DateTimeOffset validUntilUtc)
    {
        validUntilUtc = default;
        var profile = LoadProfile();
        if (!profile.IsEntitlement
            || string.IsNullOrWhiteSpace(profile.OfflineToken)
            || profile.OfflineValidUntilUtc is not { } tokenUntil
            || profile.VerifiedAtUtc is not { } verifiedAt
            || !string.Equals(profile.LicenseKey?.Trim(), licenseKey.Trim(), StringComparison.Ordinal)
            || !string.Equals(profile.MachineId, machineId, StringComparison.Ordinal))
        {
            return false;
        }

        var until = verifiedAt + MaxOfflineGrace < tokenUntil ? verifiedAt + MaxOfflineGrace : tokenUntil;
        var now = DateTimeOffset.UtcNow;
        // A clock set back before the last confirmation does not stretch the period.
        if (now < verifiedAt || now >= until)
            return false;

        validUntilUtc = until;
        return true;
    }

    private static void Save(LicenseProfile profile)
    {
        lock (Gate)
        {
            Directory.CreateDirectory(AppPaths.UserData);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(profile, Json));
        }
    }
}
