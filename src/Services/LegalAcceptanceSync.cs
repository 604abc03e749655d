using System.IO;
using SELVILOR.App.Config;

namespace SELVILOR.App.Services;

/// <summary>
/// Fire-and-forget legal-acceptance sync to the Worker.
///
/// Derived state: the local `Legal` block in config.yaml is the source of truth
/// (written by the legal gate + marketing-consent toggle). A state file records the
/// `Fingerprint` last confirmed by the Worker — the sync is skipped while
/// they match, and re-attempted on the next launch/change otherwise (soft: a failure
/// never blocks app use).
/// </summary>
public static class LegalAcceptanceSync
{
    private static readonly object Gate = new();
    /// <summary>
    /// The file holds one fingerprint string; a missing or unreadable file counts as never synced.
    /// </summary>
    private static string StatePath =>
        Path.Combine(AppPaths.UserData, "legal-acceptance-synced.txt");

    /// <summary>Canonical fingerprint of an acceptance state.</summary>
    public static string Fingerprint(LegalAcceptanceConfig legal)
        => string.Join('|',
            legal.EulaVersion ?? "",
            legal.PrivacyVersion ?? "",
            legal.ThirdPartyVersion ?? "",
            legal.AcceptedAtUtc?.ToUniversalTime().ToString("O") ?? "",
            legal.MarketingOptOut ? "optout" : "optin");

    /// <summary>Starts sync on a background task; returns immediately (non-blocking).</summary>
    public static void TrySyncInBackground(AppConfig config)
    {
        LegalAcceptanceConfig? legal = config.Legal;
        // Nothing is sent until an EULA version has been recorded.
        if (legal is null || string.IsNullOrWhiteSpace(legal.EulaVersion)) return;

        // A copy is taken on the calling thread so later edits to config.Legal cannot change what
        // the background task submits.
        var snapshot = new LegalAcceptanceConfig
        {
            EulaVersion = legal.EulaVersion,
            PrivacyVersion = legal.PrivacyVersion,
            ThirdPartyVersion = legal.ThirdPartyVersion,
            AcceptedAtUtc = legal.AcceptedAtUtc,
            MarketingOptOut = legal.MarketingOptOut,
        };
        string language = config.Ui.Language;
        // The task is discarded; exceptions are caught inside TrySync, so none go unobserved.
        _ = Task.Run(() => TrySync(config, snapshot, language));
    }

    private static void TrySync(AppConfig config, LegalAcceptanceConfig legal, string language)
    {
        try
        {
            string fingerprint = Fingerprint(legal);
            // Compare, submit and write state under one lock, so two concurrent launches of the
            // sync cannot both submit the same fingerprint.
            lock (Gate)
            {
                if (string.Equals(ReadState(), fingerprint, StringComparison.Ordinal)) return;

                if (EntitlementClient.TrySubmitLegalAcceptance(config, legal, language, out string? error))
                {
                    // State is only written on success; after a failure the fingerprints differ,
                    // so the next call retries.
                    WriteState(fingerprint);
                    AppLogger.Info(
                        $"Legal acceptance synced (eula {legal.EulaVersion}, optOut {legal.MarketingOptOut}).");
                }
                else
                {
                    AppLogger.Info("Legal acceptance sync pending: " + (error ?? "network") + ".");
                }
            }
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Legal acceptance sync failed: " + ex.Message);
        }
    }

    private static string? ReadState()
    {
        try
        {
            return File.Exists(StatePath) ? File.ReadAllText(StatePath).Trim() : null;
        }
        catch (IOException) { return null; }
    }

    private static void WriteState(string fingerprint)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
            File.WriteAllText(StatePath, fingerprint);
        }
        catch (IOException) { }
    }
}
