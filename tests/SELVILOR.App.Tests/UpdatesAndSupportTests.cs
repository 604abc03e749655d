/*
 * Checks the update, support and trial-card rules. The pure rule classes are called directly,
 * while UpdateService, SupportClient and SupportInboxClient make HTTP calls to
 * VendorServerFixture. The fixture's answers are changed with SetAnswer, and Calls() reports the
 * paths requested. The installer download instead goes to LoopbackFeed, which serves a feed and
 * the installer bytes from a port of its own. The DataRoot collection keeps these tests from
 * running in parallel with others that swap the static data-root store.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using SELVILOR.App.Config;
using SELVILOR.App.Services;
using ApplyMode = SELVILOR.App.Services.UpdateTimingRules.ApplyMode;

namespace SELVILOR.App.Tests;

/// <summary>
/// Updates, support and the trial cards: the rules of each, and the clients against the vendor
/// server's stand-in or, for the installer download, a loopback server of the test's own. Each
/// test has its own data root.
/// </summary>
[Collection("DataRoot")]
public sealed class UpdatesAndSupportTests : TempDataRoot, IClassFixture<VendorServerFixture>
{
    /// <summary>
    /// Shared by every test of the class through IClassFixture. Reset in the constructor clears
    /// answers an earlier test set; otherwise a leftover 99.0.0 feed would break the NoUpdate
    /// check.
    /// </summary>
    private readonly VendorServerFixture _server;
    private readonly AppConfig _config;

    public UpdatesAndSupportTests(VendorServerFixture server)
    {
        _server = server;
        _server.Reset();
        // Both the API base and the update feed point at the fixture. The download test later
        // overwrites FeedUrl, which only affects its own test instance.
        _config = new AppConfig
        {
            Api = { BaseUrl = server.BaseUrl },
            Update = { FeedUrl = server.BaseUrl + "/updates/latest.json" },
        };
    }

    // ---- Updates ----

    [Fact]
    public void Versions_compare_by_number_and_a_marker_counts_as_installed_once_reached()
    {
        // Versions compare part by part as numbers, so 10 beats 9, where a string comparison would
        // rank it lower.
        Assert.True(UpdateTimingRules.CompareVersions("1.10.0", "1.9.9") > 0);
        // A leading "v" is ignored, and missing parts count as zero.
        Assert.Equal(0, UpdateTimingRules.CompareVersions("v1.2", "1.2.0"));
        // Pre-release and build suffixes after "-" and "+" do not affect the comparison.
        Assert.Equal(0, UpdateTimingRules.CompareVersions("1.2.3-beta+abc", "1.2.3"));
        // An unparseable version gives null rather than an order.
        Assert.Null(UpdateTimingRules.CompareVersions("latest", "1.0.0"));

        // The first argument is the marker and the second the current version. The marker counts
        // as installed once the current version is equal or higher, and never when the marker
        // can't be parsed.
        Assert.True(UpdateTimingRules.IsInstalled("1.4.0", "1.4.0"));
        Assert.True(UpdateTimingRules.IsInstalled("1.4.0", "1.4.1"));
        Assert.False(UpdateTimingRules.IsInstalled("1.4.0", "1.3.9"));
        Assert.False(UpdateTimingRules.IsInstalled("garbage", "1.4.0"));
    }

    [Fact]
    public void An_idle_update_restarts_quietly_an_update_on_exit_does_not_restart()
    {
        // SilentRestart goes through cmd.exe. It runs the installer with /wait and /VERYSILENT,
        // then names the program followed by AutomaticUpdateRestartArgument, which
        // IsRestartAfterAutomaticUpdate recognises in the new process's arguments.
        var idle = UpdateTimingRules.InstallerCommand(@"C:\t\setup.exe", @"C:\p\GarriRa.exe", ApplyMode.SilentRestart);
        Assert.Equal("cmd.exe", idle.FileName);
        Assert.Contains("/wait \"C:\\t\\setup.exe\" /VERYSILENT", idle.Arguments);
        Assert.EndsWith("\"C:\\p\\GarriRa.exe\" " + UpdateTimingRules.AutomaticUpdateRestartArgument, idle.Arguments);
        Assert.True(UpdateTimingRules.IsRestartAfterAutomaticUpdate(["GarriRa.exe", UpdateTimingRules.AutomaticUpdateRestartArgument]));

        // OnExit runs the installer directly, and its arguments never name the program, so nothing
        // is relaunched.
        var onExit = UpdateTimingRules.InstallerCommand(@"C:\t\setup.exe", @"C:\p\GarriRa.exe", ApplyMode.OnExit);
        Assert.Equal(@"C:\t\setup.exe", onExit.FileName);
        Assert.StartsWith("/VERYSILENT", onExit.Arguments);
        Assert.DoesNotContain("GarriRa.exe", onExit.Arguments);

        // The user's own "update now" shows the installer and comes back as an ordinary start.
        var interactive = UpdateTimingRules.InstallerCommand(@"C:\t\setup.exe", @"C:\p\GarriRa.exe", ApplyMode.Interactive);
        Assert.Contains("/SILENT", interactive.Arguments);
        Assert.EndsWith("\"C:\\p\\GarriRa.exe\"", interactive.Arguments);
        Assert.False(UpdateTimingRules.IsRestartAfterAutomaticUpdate(["GarriRa.exe"]));
    }

    [Fact]
    public async Task The_stand_in_feed_offers_no_update_until_a_newer_version_is_set()
    {
        var updates = new UpdateService(() => _config);

        // With the fixture's default feed, CheckAsync reports NoUpdate, leaves PendingVersion
        // null, and requests the feed path.
        Assert.Equal(UpdateCheckOutcome.NoUpdate, await updates.CheckAsync());
        Assert.Null(updates.PendingVersion);
        Assert.Contains("/updates/latest.json", _server.Calls());

        // The check reports an update even though the hash is only "00", so the hash plays no part
        // in CheckAsync.
        _server.SetAnswer("/updates/latest.json", 200, "{\"version\": \"99.0.0\", \"url\": \"GarriRa-Setup-99.0.0.exe\", \"sha256\": \"00\"}");

        Assert.Equal(UpdateCheckOutcome.UpdateAvailable, await updates.CheckAsync());
        Assert.Equal("99.0.0", updates.PendingVersion);
    }

    [Fact]
    public async Task A_downloaded_installer_is_kept_in_temp_only_when_its_hash_matches()
    {
        var installer = Encoding.ASCII.GetBytes("stand-in installer");
        using var sha = SHA256.Create();
        // BitConverter gives uppercase hex pairs joined by dashes; removing them gives the
        // 64-character form the feed carries.
        var hash = BitConverter.ToString(sha.ComputeHash(installer)).Replace("-", "");
        // The saved file name follows the offered version, while the loopback feed's url only
        // names setup.exe.
        var target = Path.Combine(AppPaths.Temp, "updates", "GarriRa-Setup-99.0.0.exe");

        // The feed's relative url "setup.exe" has to resolve against the loopback base for the
        // download to reach /setup.exe.
        using (var feed = new LoopbackFeed(hash, installer))
        {
            _config.Update.FeedUrl = feed.FeedUrl;
            var updates = new UpdateService(() => _config);
            Assert.Equal(UpdateCheckOutcome.UpdateAvailable, await updates.CheckAsync());

            Assert.True(await updates.DownloadAsync());
            Assert.Equal(installer, File.ReadAllBytes(target));
        }

        // Removed so the emptiness check on the second run sees only what that run wrote.
        File.Delete(target);
        // A 64-character digest that differs from the computed one.
        using (var feed = new LoopbackFeed(new string('0', 64), installer))
        {
            _config.Update.FeedUrl = feed.FeedUrl;
            var updates = new UpdateService(() => _config);
            Assert.Equal(UpdateCheckOutcome.UpdateAvailable, await updates.CheckAsync());

            // A mismatching download fails and leaves no file in the updates folder.
            Assert.False(await updates.DownloadAsync());
            Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(target)!));
            // Nothing downloaded, so nothing to apply: the host drops its staged state.
            Assert.False(updates.ApplySilentlyAndRestart(_ => throw new InvalidOperationException("not reached")));
        }
    }

    // ---- Support ----

    [Fact]
    public void A_request_is_accepted_and_a_malformed_address_or_an_attachment_over_10_MB_refused()
    {
        // The arguments are file name, content type, bytes and kind.
        var screenshot = new SupportAttachment("shot.png", "image/png", [1, 2, 3], "screenshot");
        Assert.True(SupportClient.TrySubmitTicket(_config, "bug", "me@example.com", "It crashed.", [screenshot], out var errorKey));
        Assert.Null(errorKey);
        Assert.Contains("/v1/support/tickets", _server.Calls());

        // An address without a dot after the "@" is refused with support_error_email before
        // anything else.
        Assert.False(SupportClient.TrySubmitTicket(_config, "feature", "me@example", "An idea.", [], out errorKey));
        Assert.Equal("support_error_email", errorKey);

        // One byte past 10,000,000, the decimal 10 MB in the test's name.
        var large = new SupportAttachment("big.bin", "application/octet-stream", new byte[10_000_001], "attachment");
        Assert.False(SupportClient.TrySubmitTicket(_config, "feature", "me@example.com", "An idea.", [large], out errorKey));
        Assert.Equal("support_error_attachment_large", errorKey);
    }

    [Fact]
    public void An_inbox_reply_is_fetched_and_once_acknowledged_not_shown_again()
    {
        // The fixture's default inbox answer is a success with no entries.
        Assert.True(SupportInboxClient.TryFetch(_config, null, out var entries));
        Assert.Empty(entries);

        // The entry with an empty id is dropped, so only r1 comes back.
        _server.SetAnswer("/v1/support/inbox", 200,
            "{\"ok\": true, \"items\": [{\"id\": \"r1\", \"body\": \"Fixed in 1.4.\"}, {\"id\": \"\", \"body\": \"no id\"}]}");
        Assert.True(SupportInboxClient.TryFetch(_config, null, out entries));
        var reply = Assert.Single(entries);
        Assert.Equal("r1", reply.Id);
        Assert.Equal("Fixed in 1.4.", reply.Body);

        Assert.DoesNotContain("r1", SupportInboxState.LoadAcknowledged());
        // Marking the same id twice still leaves one stored entry.
        SupportInboxState.MarkAcknowledged("r1");
        SupportInboxState.MarkAcknowledged("r1");
        Assert.Equal(new[] { "r1" }, SupportInboxState.LoadAcknowledged());
    }

    // ---- Trial cards ----

    [Fact]
    public void Trial_checkpoints_come_every_five_minutes_of_audio_up_to_the_reward_and_cards_keep_apart()
    {
        // Checkpoints fall every 300 seconds of audio. Totals run 299 (none), 301 (1), 361 (none),
        // 961 (3, skipping 2) and 1861 (6). At 5461 seconds nothing more is reported, so 6 is the
        // last checkpoint.
        var engagement = new TrialEngagementConfig { HighestCheckpointShown = 0 };

        Assert.Null(TrialEngagementPolicy.TryAccumulateAndAdvance(engagement, 299));
        Assert.Equal(1, TrialEngagementPolicy.TryAccumulateAndAdvance(engagement, 2));
        Assert.Null(TrialEngagementPolicy.TryAccumulateAndAdvance(engagement, 60));
        // A long dictation crossing two checkpoints shows only the last.
        Assert.Equal(3, TrialEngagementPolicy.TryAccumulateAndAdvance(engagement, 600));
        Assert.Equal(6, TrialEngagementPolicy.TryAccumulateAndAdvance(engagement, 900));
        Assert.Null(TrialEngagementPolicy.TryAccumulateAndAdvance(engagement, 3600));

        // A fresh config shows a card at once. Right after MarkShown the wait is the full
        // MinCardSpacing, and it drops to zero once that span has passed.
        var now = DateTimeOffset.UtcNow;
        var cards = new TrialEngagementConfig();
        Assert.Equal(TimeSpan.Zero, TrialEngagementPolicy.GetShowDelay(cards, now));
        TrialEngagementPolicy.MarkShown(cards, now);
        Assert.Equal(TrialEngagementPolicy.MinCardSpacing, TrialEngagementPolicy.GetShowDelay(cards, now));
        Assert.Equal(TimeSpan.Zero, TrialEngagementPolicy.GetShowDelay(cards, now + TrialEngagementPolicy.MinCardSpacing));

        // The grace week: the last day of a little-used trial, once.
        var little = new TrialEngagementConfig { AccumulatedSeconds = 120 };
        // A trial with 120 seconds used that ends in 20 hours qualifies. Three days out, already
        // ended, heavily used (the 5461-second config), or already extended for pre_expiry_grace,
        // it does not.
        Assert.True(TrialEngagementPolicy.IsGraceEligible(little, now.AddHours(20), now));
        Assert.False(TrialEngagementPolicy.IsGraceEligible(little, now.AddDays(3), now));
        Assert.False(TrialEngagementPolicy.IsGraceEligible(little, now.AddHours(-1), now));
        Assert.False(TrialEngagementPolicy.IsGraceEligible(engagement, now.AddHours(20), now));
        little.ExtendReason = "pre_expiry_grace";
        Assert.False(TrialEngagementPolicy.IsGraceEligible(little, now.AddHours(20), now));
    }

    /// <summary>
    /// A loopback server of the test's own: /feed.json offers version 99.0.0 with the given hash,
    /// /setup.exe answers the installer's bytes.
    /// </summary>
    private sealed class LoopbackFeed : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly string _feed;
        private readonly byte[] _installer;

        public LoopbackFeed(string sha256, byte[] installer)
        {
            // Binding to port 0 lets the OS pick a free port. The probe is stopped so HttpListener
            // can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            var baseUrl = $"http://127.0.0.1:{port}/";
            FeedUrl = baseUrl + "feed.json";
            _feed = $"{{\"version\": \"99.0.0\", \"url\": \"setup.exe\", \"sha256\": \"{sha256}\"}}";
            _installer = installer;
            _listener.Prefixes.Add(baseUrl);
            _listener.Start();
            // The serving loop runs in the background. Dispose closing the listener is what ends
            // it.
            _ = Task.Run(ServeAsync);
        }

        public string FeedUrl { get; }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    // Once the listener is closed, the pending GetContextAsync throws one of the
                    // caught types, and the loop returns quietly.
                    context = await _listener.GetContextAsync();
                }
                catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException)
                {
                    return;
                }

                // Only the two known paths have a body; any other path gets a bodyless 404.
                var body = context.Request.Url!.AbsolutePath switch
                {
                    "/feed.json" => Encoding.UTF8.GetBytes(_feed),
                    "/setup.exe" => _installer,
                    _ => null,
                };
                context.Response.StatusCode = body == null ? 404 : 200;
                if (body != null)
                {
                    // The length is set before writing so the client knows where the installer
                    // bytes end.
                    context.Response.ContentLength64 = body.Length;
                    await context.Response.OutputStream.WriteAsync(body, 0, body.Length);
                }

                // Closing the response sends it and frees the context for the next request.
                context.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }
}
