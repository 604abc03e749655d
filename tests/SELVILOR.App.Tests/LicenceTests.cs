/*
 * Tests the startup licence gate and the licence, entitlement and billing clients against a local
 * Python HTTP server. VendorServerFixture starts that server once per test class on a free port
 * and changes its answers per path through control endpoints. Each LicenceTests constructor resets
 * those answers and the call log, then points AppConfig.Api.BaseUrl at the server. The tests then
 * check the client's error key, the screen StartupLicenseGate picks for it, what UserLicenseStore
 * saved in the test's own data root, and the request bodies the server logged.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using SELVILOR.App.Config;
using SELVILOR.App.Core;
using SELVILOR.App.Services;
using Screen = SELVILOR.App.Core.StartupLicenseGate.Screen;

namespace SELVILOR.App.Tests;

/// <summary>
/// Starts the vendor server's stand-in (stubs/vendor-server/server.py) on a free loopback port
/// once for the licence tests, and sets its answers through its test-only control endpoint.
/// </summary>
public sealed class VendorServerFixture : IDisposable
{
    private readonly Process _process;

    public string BaseUrl { get; }

    public VendorServerFixture()
    {
        // Port 0 lets the OS pick a free port, which is released again so that the Python server
        // can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        // python3 must be on PATH; stdout is redirected so that the fixture can wait for the
        // server's ready line.
        _process = Process.Start(new ProcessStartInfo("python3", $"\"{FindServer()}\" {port}")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
        })!;
        // The server prints its one line once it listens.
        _process.StandardOutput.ReadLine();
        BaseUrl = $"http://127.0.0.1:{port}";
    }

    /// <summary>The answer of path for the calls after this one.</summary>
    public void SetAnswer(string path, int status, string bodyJson)
        => Control("POST", $"{{\"{path}\": {{\"status\": {status}, \"body\": {bodyJson}}}}}");

    /// <summary>Back to the stand-in's own refusals, with an empty call log.</summary>
    public void Reset() => Control("DELETE", "");

    /// <summary>The calls received so far, as the stand-in's JSON list of {path, body}.</summary>
    public string Calls()
    {
        using var web = new WebClient();
        // Tests use substring checks on this text, so expected fragments must match its spacing
        // exactly.
        return web.DownloadString(BaseUrl + "/__stub/calls");
    }

    private void Control(string method, string body)
    {
        using var web = new WebClient();
        web.Headers[HttpRequestHeader.ContentType] = "application/json";
        web.UploadString(BaseUrl + "/__stub/answers", method, body);
    }

    private static string FindServer()
    {
        // Walks up from the test output folder through each parent until the script is found, so
        // the test works from any build output depth.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        {
            var path = Path.Combine(dir.FullName, "stubs", "vendor-server", "server.py");
            if (File.Exists(path))
                return path;
        }
        throw new FileNotFoundException("stubs/vendor-server/server.py not found above " + AppContext.BaseDirectory);
    }

    public void Dispose()
    {
        // The server may already have exited; only a running one is killed.
        if (!_process.HasExited)
            _process.Kill();
        _process.Dispose();
    }
}

/// <summary>
/// The licence gate's rules, and the licence and billing clients against the stand-in's refusals
/// and against answers a test sets. Each test has its own data root, so its own licence file.
/// </summary>
[Collection("DataRoot")]
public sealed class LicenceTests : TempDataRoot, IClassFixture<VendorServerFixture>
{
    /// <summary>
    /// The one fixture instance is shared by all tests of the class.
    /// </summary>
    private readonly VendorServerFixture _server;
    private readonly AppConfig _config;

    public LicenceTests(VendorServerFixture server)
    {
        _server = server;
        // Answers set by an earlier test would leak into this one without the reset.
        _server.Reset();
        _config = new AppConfig { Api = { BaseUrl = server.BaseUrl } };
    }

    /// <summary>
    /// A licence as typed by a user, with IsEntitlement left false.
    /// </summary>
    private static LicenseProfile TypedKey => new() { LicenseKey = "KEY-1" };

    /// <summary>
    /// A licence the server issued as an entitlement.
    /// </summary>
    private static LicenseProfile Entitlement => new() { LicenseKey = "ent-1", IsEntitlement = true };

    /// <summary>
    /// Saves entitlement ent-1 for this machine, expiring in 20 days; the offline token is stored
    /// only when an offline expiry is given, so null means no offline grace.
    /// </summary>
    private void StoreEntitlement(DateTimeOffset? offlineValidUntil) => UserLicenseStore.SaveEntitlement(
        "ent-1", "S-1", "monthly", DateTimeOffset.UtcNow.AddDays(20), MachineIdProvider.GetOrCreate(),
        offlineValidUntil is null ? null : "token", offlineValidUntil, null);

    // ---- The gate's rules ----

    [Fact]
    public void The_gate_shows_the_screen_for_each_reason()
    {
        var none = new LicenseProfile();
        // No answer from the server: retry or exit, whatever is stored.
        Assert.Equal(Screen.Retry, StartupLicenseGate.NextScreen("license_check_failed", none));
        Assert.Equal(Screen.Retry, StartupLicenseGate.NextScreen("license_offline_expired", Entitlement));
        // Nothing stored: the choice of trial, subscription or an existing one, whatever the refusal.
        Assert.Equal(Screen.Choice, StartupLicenseGate.NextScreen("license_denied", none));
        Assert.Equal(Screen.Choice, StartupLicenseGate.NextScreen("trial_expired", none));
        // A stored licence: by the server's reason.
        Assert.Equal(Screen.Subscribe, StartupLicenseGate.NextScreen("trial_expired", Entitlement));
        Assert.Equal(Screen.Subscribe, StartupLicenseGate.NextScreen("license_expired", Entitlement));
        // The same refusal can give different screens: license_invalid is fatal for an entitlement
        // but asks again for a typed key.
        Assert.Equal(Screen.MoveOffer, StartupLicenseGate.NextScreen("license_other_machine", Entitlement));
        Assert.Equal(Screen.Fatal, StartupLicenseGate.NextScreen("license_revoked", TypedKey));
        Assert.Equal(Screen.Fatal, StartupLicenseGate.NextScreen("license_invalid", Entitlement));
        Assert.Equal(Screen.KeyPrompt, StartupLicenseGate.NextScreen("license_invalid", TypedKey));
    }

    [Fact]
    public void The_trial_is_offered_unless_the_server_said_it_is_used_or_over()
    {
        // Only the trial-specific refusals hide the trial offer.
        Assert.True(StartupLicenseGate.TrialOffered("license_denied"));
        Assert.False(StartupLicenseGate.TrialOffered("trial_expired"));
        Assert.False(StartupLicenseGate.TrialOffered("trial_already_used"));
    }

    [Fact]
    public void Offline_grace_needs_a_server_issued_token_for_this_machine_within_three_days()
    {
        var machine = MachineIdProvider.GetOrCreate();
        // With nothing stored there is no grace; a plain key with no entitlement gives none
        // either.
        Assert.False(UserLicenseStore.TryGetOfflineGrace("ent-1", machine, out _));

        UserLicenseStore.SaveKey("ent-1");
        Assert.False(UserLicenseStore.TryGetOfflineGrace("ent-1", machine, out _));

        // An entitlement without an offline token gives no grace, nor does one whose offline
        // expiry has passed.
        StoreEntitlement(offlineValidUntil: null);
        Assert.False(UserLicenseStore.TryGetOfflineGrace("ent-1", machine, out _));

        StoreEntitlement(DateTimeOffset.UtcNow.AddMinutes(-1));
        Assert.False(UserLicenseStore.TryGetOfflineGrace("ent-1", machine, out _));

        StoreEntitlement(DateTimeOffset.UtcNow.AddDays(30));
        // The grace is bound to the machine id that was stored, so another id fails.
        Assert.False(UserLicenseStore.TryGetOfflineGrace("ent-1", "vf-other-machine", out _));
        Assert.True(UserLicenseStore.TryGetOfflineGrace("ent-1", machine, out var until));
        // Thirty days were stored, but the returned limit is capped at MaxOfflineGrace from now.
        Assert.True(until <= DateTimeOffset.UtcNow + UserLicenseStore.MaxOfflineGrace);
    }

    // ---- The clients against the stand-in's own answers ----

    [Fact]
    public void A_device_without_a_licence_is_refused_and_nothing_is_stored()
    {
        // With no answers set, the server refuses the device-recovery request.
        Assert.False(CloudLicenseClient.EnsureLicensed(_config, out var errorKey));

        Assert.Equal("license_denied", errorKey);
        // The refusal with an empty store leads to the choice screen, and no key is saved.
        Assert.Equal(Screen.Choice, StartupLicenseGate.NextScreen(errorKey, UserLicenseStore.LoadProfile()));
        Assert.Null(UserLicenseStore.LoadKey());
        Assert.Contains("/v1/entitlement/recover-device", _server.Calls());
    }

    [Fact]
    public void The_trial_is_offered_and_its_start_refused()
    {
        // The default server reports the trial as unused, yet refuses to start it.
        Assert.False(EntitlementClient.IsTrialUsedOnDevice(_config));

        Assert.False(EntitlementClient.TryStartTrial(_config, out var errorKey));

        Assert.Equal("license_denied", errorKey);
        Assert.Null(UserLicenseStore.LoadKey());
    }

    [Fact]
    public void A_typed_key_is_sent_for_activation_and_refused_as_invalid()
    {
        // The key is saved with surrounding spaces to show that it is sent trimmed.
        UserLicenseStore.SaveKey(" KEY-1 ");

        Assert.False(CloudLicenseClient.EnsureLicensed(_config, out var errorKey));

        Assert.Equal("license_invalid", errorKey);
        Assert.Equal(Screen.KeyPrompt, StartupLicenseGate.NextScreen(errorKey, UserLicenseStore.LoadProfile()));
        // The logged body holds the trimmed key, and the profile stays a typed key rather than an
        // entitlement.
        Assert.Contains("\"license_key\": \"KEY-1\"", _server.Calls());
        Assert.False(UserLicenseStore.LoadProfile().IsEntitlement);
    }

    [Fact]
    public void Moving_a_subscription_is_refused()
    {
        // Both steps of a move are refused by default: no code is sent and the code is rejected.
        Assert.False(EntitlementClient.TryRequestMoveCode(_config, "me@example.com", out var codeError));
        Assert.Equal("move_failed", codeError);

        var outcome = EntitlementClient.CompleteMove(_config, "me@example.com", "123456", null);

        Assert.False(outcome.Ok);
        Assert.Equal("move_code_invalid", outcome.ErrorKey);
        // A refused move offers no licences and stores nothing.
        Assert.Empty(outcome.Licenses);
        Assert.Null(UserLicenseStore.LoadKey());
    }

    [Fact]
    public void Billing_answers_unpaid()
    {
        // Checkout, subscription sync and the customer portal each fail with their own error key,
        // and no plan is stored.
        Assert.False(BillingClient.TryOpenCheckout(_config, "monthly", out var checkoutError));
        Assert.Equal("subscribe_not_available", checkoutError);
        Assert.False(BillingClient.TrySyncSubscription(_config, out var syncError));
        Assert.Equal("subscribe_not_paid", syncError);
        Assert.False(BillingClient.TryOpenCustomerPortal(_config, out var portalError));
        Assert.Equal("settings_portal_unavailable", portalError);
        Assert.Null(UserLicenseStore.LoadProfile().Plan);
    }

    [Fact]
    public void The_legal_acceptance_is_accepted()
    {
        // Version "1" for every document is enough; the server accepts it by default.
        var legal = new LegalAcceptanceConfig { EulaVersion = "1", PrivacyVersion = "1", ThirdPartyVersion = "1", AcceptedAtUtc = DateTimeOffset.UtcNow };

        Assert.True(EntitlementClient.TrySubmitLegalAcceptance(_config, legal, "en", out var error));

        Assert.Null(error);
        // The logged body carries the EULA version.
        Assert.Contains("\"eula_version\": \"1\"", _server.Calls());
    }

    [Fact]
    public void A_server_that_cannot_be_reached_leads_to_retry()
    {
        // Port 1 on loopback has no listener, so the connection fails and no HTTP answer arrives.
        var unreachable = new AppConfig { Api = { BaseUrl = "http://127.0.0.1:1" } };

        Assert.False(CloudLicenseClient.EnsureLicensed(unreachable, out var errorKey));

        // No answer is reported as license_check_failed, which leads to retry instead of a refusal
        // screen.
        Assert.Equal("license_check_failed", errorKey);
        Assert.Equal(Screen.Retry, StartupLicenseGate.NextScreen(errorKey, UserLicenseStore.LoadProfile()));
    }

    // ---- The clients against answers a test sets ----

    [Fact]
    public void A_recovered_entitlement_passes_until_the_server_revokes_it()
    {
        // A successful recovery returns the entitlement fields that the client saves into the
        // profile.
        _server.SetAnswer("/v1/entitlement/recover-device", 200,
            "{\"ok\": true, \"entitlement_id\": \"ent-9\", \"support_id\": \"S-9\", \"plan\": \"trial\", \"expires_at_utc\": \"2030-01-01T00:00:00Z\"}");

        Assert.True(CloudLicenseClient.EnsureLicensed(_config, out var errorKey));
        Assert.Null(errorKey);
        var profile = UserLicenseStore.LoadProfile();
        Assert.True(profile.IsEntitlement);
        Assert.Equal("ent-9", profile.LicenseKey);
        Assert.Equal("S-9", profile.SupportId);
        Assert.Equal("trial", profile.Plan);

        // Once a profile is stored, the next check goes to resolve with the stored entitlement id
        // as license_key, and the revocation fails it.
        _server.SetAnswer("/v1/entitlement/resolve", 200, "{\"ok\": false, \"error\": \"license_revoked\"}");

        Assert.False(CloudLicenseClient.EnsureLicensed(_config, out errorKey));
        Assert.Equal("license_revoked", errorKey);
        Assert.Contains("\"license_key\": \"ent-9\"", _server.Calls());
    }

    [Fact]
    public void An_ok_answer_without_an_entitlement_does_not_pass()
    {
        // "ok" alone, without an entitlement id, is not enough to pass, and nothing is saved.
        _server.SetAnswer("/v1/entitlement/recover-device", 200, "{\"ok\": true}");

        Assert.False(CloudLicenseClient.EnsureLicensed(_config, out var errorKey));

        Assert.Equal("license_not_activated", errorKey);
        Assert.Null(UserLicenseStore.LoadKey());
    }

    [Fact]
    public void Offline_grace_covers_no_answer_but_never_a_refusal()
    {
        // A 503 counts as no answer, so the valid two-day offline token lets the check pass.
        StoreEntitlement(DateTimeOffset.UtcNow.AddDays(2));
        _server.SetAnswer("/v1/entitlement/resolve", 503, "null");
        Assert.True(CloudLicenseClient.EnsureLicensed(_config, out _));

        // An explicit refusal overrides the offline grace.
        _server.SetAnswer("/v1/entitlement/resolve", 200, "{\"ok\": false, \"error\": \"license_expired\"}");
        Assert.False(CloudLicenseClient.EnsureLicensed(_config, out var errorKey));
        Assert.Equal("license_expired", errorKey);

        // With an expired offline token, the same 503 fails as license_offline_expired.
        StoreEntitlement(DateTimeOffset.UtcNow.AddMinutes(-1));
        _server.SetAnswer("/v1/entitlement/resolve", 503, "null");
        Assert.False(CloudLicenseClient.EnsureLicensed(_config, out errorKey));
        Assert.Equal("license_offline_expired", errorKey);
    }

    [Fact]
    public void A_move_offers_the_licences_to_choose_and_stores_the_moved_one()
    {
        // When the account holds several licences, the server asks which one to move and lists
        // them.
        _server.SetAnswer("/v1/entitlement/move/complete", 200,
            "{\"ok\": false, \"error\": \"choose_license\", \"licenses\": [{\"support_id\": \"S-1\", \"plan\": \"monthly\"}, {\"support_id\": \"S-2\", \"plan\": \"yearly\", \"expires_at_utc\": \"2030-01-01T00:00:00Z\"}]}");

        var choose = EntitlementClient.CompleteMove(_config, "me@example.com", "123456", null);

        // The client maps this to move_choose and returns the licences in the order the server
        // sent them.
        Assert.Equal("move_choose", choose.ErrorKey);
        Assert.Equal(new[] { "S-1", "S-2" }, choose.Licenses.Select(l => l.SupportId));

        _server.SetAnswer("/v1/entitlement/move/complete", 200,
            "{\"ok\": true, \"moved\": true, \"entitlement_id\": \"ent-2\", \"support_id\": \"S-2\", \"plan\": \"yearly\"}");

        // The chosen support id is sent with the retry; the moved entitlement id is saved as the
        // key.
        var moved = EntitlementClient.CompleteMove(_config, "me@example.com", "123456", "S-2");

        Assert.True(moved.Ok);
        Assert.True(moved.Moved);
        Assert.Equal("ent-2", UserLicenseStore.LoadKey());
        Assert.Contains("\"support_id\": \"S-2\"", _server.Calls());
    }

    [Fact]
    public void A_paid_subscription_is_synced_into_the_profile()
    {
        // The stored entitlement ent-1 supplies what the sync call needs.
        StoreEntitlement(offlineValidUntil: null);
        _server.SetAnswer("/v1/billing/sync-subscription", 200,
            "{\"ok\": true, \"plan\": \"yearly\", \"expires_at_utc\": \"2031-01-01T00:00:00Z\"}");

        // The sync updates plan and expiry from the answer but keeps the stored key.
        Assert.True(BillingClient.TrySyncSubscription(_config, out var errorKey));

        Assert.Null(errorKey);
        var profile = UserLicenseStore.LoadProfile();
        Assert.Equal("yearly", profile.Plan);
        Assert.Equal(new DateTimeOffset(2031, 1, 1, 0, 0, 0, TimeSpan.Zero), profile.ExpiresAtUtc);
        Assert.Equal("ent-1", profile.LicenseKey);
    }
}
