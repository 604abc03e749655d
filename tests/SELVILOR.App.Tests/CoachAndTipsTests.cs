/*
 * Exercises the tray tip scheduler and the coach's tone snapshot against fresh config objects.
 * TrayEducationPolicy reads and writes a TrayEducationConfig. CanPresent weighs the minimum
 * interval, the per-day count and the Disabled flag, while MarkPresented records the show time,
 * the local date and that day's count. TryPeek fills the queue from TrayEducationCatalog on first
 * use, and AcknowledgeFront or DeferFront then change its front. The coach tests capture a tone
 * with CoachToneSession.Capture, let other code force a tone, then call RestoreTone and check
 * which fields come back.
 */
using SELVILOR.App.Config;
using SELVILOR.App.Localization;
using SELVILOR.App.Services;

namespace SELVILOR.App.Tests;

/// <summary>
/// The tray education tip rules and the coach's tone snapshot. The day boundary is taken in UTC so
/// the tests do not depend on the machine's time zone.
/// </summary>
public sealed class CoachAndTipsTests
{
    private static readonly TimeZoneInfo Zone = TimeZoneInfo.Utc;
    /// <summary>
    /// An 8:00 start leaves 16 hours in the day. The cap test's last mark falls at Morning +
    /// (MaxPerLocalDay − 1) × MinInterval. If that passed midnight, its same-day date assertion
    /// would fail.
    /// </summary>
    private static readonly DateTimeOffset Morning = new(2025, 3, 10, 8, 0, 0, TimeSpan.Zero);

    [Fact]
    public void A_tip_is_due_at_first_and_not_again_before_the_interval()
    {
        var state = new TrayEducationConfig();
        // A state with no history may present at once.
        Assert.True(TrayEducationPolicy.CanPresent(state, Morning, Zone));

        TrayEducationPolicy.MarkPresented(state, Morning, Zone);

        // Five minutes after a show is inside MinInterval, so the policy refuses. Exactly
        // MinInterval later it allows again, so the interval bound is inclusive.
        Assert.False(TrayEducationPolicy.CanPresent(state, Morning + TimeSpan.FromMinutes(5), Zone));
        Assert.True(TrayEducationPolicy.CanPresent(state, Morning + TrayEducationPolicy.MinInterval, Zone));
    }

    [Fact]
    public void The_daily_cap_holds_until_the_next_local_day()
    {
        var state = new TrayEducationConfig();
        var shown = Morning;
        // Marks are spaced exactly MinInterval apart, so only the daily cap, not the interval, can
        // block the next one.
        for (int i = 0; i < TrayEducationPolicy.MaxPerLocalDay; i++)
        {
            TrayEducationPolicy.MarkPresented(state, shown, Zone);
            shown += TrayEducationPolicy.MinInterval;
        }

        Assert.Equal("2025-03-10", state.ShownOnLocalDate);
        Assert.Equal(TrayEducationPolicy.MaxPerLocalDay, state.ShownOnDateCount);
        // Three hours past the last slot clears the interval, but the count is at the cap, so this
        // stays false.
        Assert.False(TrayEducationPolicy.CanPresent(state, shown + TimeSpan.FromHours(3), Zone));
        // The next day at 8:00 no longer matches the stored date, so the cap no longer applies.
        Assert.True(TrayEducationPolicy.CanPresent(state, Morning.AddDays(1), Zone));

        // The first mark on a new date resets the counter to 1 rather than adding to the old day's
        // count.
        TrayEducationPolicy.MarkPresented(state, Morning.AddDays(1), Zone);
        Assert.Equal("2025-03-11", state.ShownOnLocalDate);
        Assert.Equal(1, state.ShownOnDateCount);
    }

    [Fact]
    public void The_queue_starts_in_catalog_order_and_an_accepted_tip_never_returns()
    {
        var state = new TrayEducationConfig();

        // On an empty state, TryPeek seeds both Queue and KnownIds with every catalog id in
        // catalog order. That is why Queue is non-null from here on.
        Assert.True(TrayEducationPolicy.TryPeek(state, out var first));
        Assert.Equal(TrayEducationCatalog.Tips[0].Id, first);
        Assert.Equal(TrayEducationCatalog.Count, state.Queue!.Count);
        Assert.Equal(TrayEducationCatalog.Count, state.KnownIds!.Count);

        // Acknowledging removes the front id for good and stamps LastShownAtUtc with the given
        // instant.
        TrayEducationPolicy.AcknowledgeFront(state, Morning);

        Assert.True(TrayEducationPolicy.TryPeek(state, out var next));
        Assert.Equal(TrayEducationCatalog.Tips[1].Id, next);
        Assert.DoesNotContain(first, state.Queue);
        Assert.Equal(Morning, state.LastShownAtUtc);
    }

    [Fact]
    public void A_deferred_tip_goes_to_the_back_of_the_queue()
    {
        var state = new TrayEducationConfig();
        TrayEducationPolicy.TryPeek(state, out var first);

        // DeferFront rotates the front id to the end instead of dropping it, so the queue length
        // stays equal to the catalog size.
        TrayEducationPolicy.DeferFront(state);

        Assert.True(TrayEducationPolicy.TryPeek(state, out var next));
        Assert.Equal(TrayEducationCatalog.Tips[1].Id, next);
        Assert.Equal(first, state.Queue![state.Queue.Count - 1]);
        Assert.Equal(TrayEducationCatalog.Count, state.Queue.Count);
    }

    [Fact]
    public void Turning_the_series_off_stops_every_tip()
    {
        var state = new TrayEducationConfig();

        // Disable also makes HasProgress true, so an otherwise untouched state counts as having
        // progress once it is switched off.
        TrayEducationPolicy.Disable(state);

        Assert.True(state.Disabled);
        Assert.True(state.HasProgress);
        Assert.False(TrayEducationPolicy.CanPresent(state, Morning, Zone));
    }

    [Fact]
    public void A_tip_new_to_the_catalog_is_queued_and_a_dropped_one_removed()
    {
        // The last catalog tip plays the role of one the saved state has never seen.
        var newest = TrayEducationCatalog.Tips[TrayEducationCatalog.Count - 1].Id;
        // The state knows every id but the newest and queues only an id the catalog lacks. TryPeek
        // has to drop the unknown id and append the unseen one, leaving a single queued entry.
        var state = new TrayEducationConfig
        {
            Queue = ["no_longer_in_catalog"],
            KnownIds = TrayEducationCatalog.Tips.Select(t => t.Id).Where(id => id != newest).ToList(),
        };

        Assert.True(TrayEducationPolicy.TryPeek(state, out var tipId));
        Assert.Equal(newest, tipId);
        Assert.Equal(newest, Assert.Single(state.Queue));
        Assert.Contains(newest, state.KnownIds);
    }

    [Fact]
    public void Every_catalog_tip_has_a_caption_and_its_place()
    {
        for (int i = 0; i < TrayEducationCatalog.Count; i++)
        {
            var tip = TrayEducationCatalog.Tips[i];
            // CatalogIndex is 1-based: the tip at position 0 carries index 1.
            Assert.Equal(i + 1, tip.CatalogIndex);
            Assert.Same(tip, TrayEducationCatalog.Find(tip.Id));
            // A lookup result equal to the key itself counts here as a missing caption, so every
            // body key needs English text.
            Assert.NotEqual(tip.BodyKey, Lang.Get("en", tip.BodyKey));
        }

        Assert.Null(TrayEducationCatalog.Find("unknown"));
    }

    [Fact]
    public void The_coach_gives_back_the_tone_it_forced_to_raw()
    {
        var config = new AppConfig();
        // A non-raw tone is set first so that there is something for the forced raw tone to
        // replace.
        RefinePrompts.ApplyDictationTone(config, "friendly");

        var saved = CoachToneSession.Capture(config);
        // Forcing raw also turns refining off. RestoreTone must therefore bring back the style and
        // both RefineEnabled flags.
        RefinePrompts.ApplyDictationTone(config, "raw");
        CoachToneSession.RestoreTone(config, saved);

        Assert.Equal("friendly", config.Ai.Style);
        Assert.True(config.Ai.RefineEnabled);
        Assert.True(config.Output.RefineEnabled);
    }

    [Fact]
    public void The_coach_gives_back_the_tone_privacy_restores_on_exit()
    {
        var config = new AppConfig();
        // A pending privacy snapshot with business means privacy will restore business when it
        // exits, and Capture takes that pending snapshot into account.
        config.Output.PrivacyRestore = new PrivacyRestoreSnapshot { AiStyle = "business", RefineEnabled = true };

        var saved = CoachToneSession.Capture(config);
        // Privacy comes back after the coach and snapshots the coach's raw tone.
        RefinePrompts.ApplyDictationTone(config, "raw");
        config.Output.PrivacyRestore = new PrivacyRestoreSnapshot { AiStyle = "raw", RefineEnabled = false };
        // RestoreTone writes the captured business tone into the privacy snapshot and leaves the
        // live raw tone alone, so privacy's own exit later restores business.
        CoachToneSession.RestoreTone(config, saved);

        Assert.Equal("business", config.Output.PrivacyRestore.AiStyle);
        Assert.True(config.Output.PrivacyRestore.RefineEnabled);
        Assert.Equal("raw", config.Ai.Style);
        Assert.False(config.Ai.RefineEnabled);
    }
}
