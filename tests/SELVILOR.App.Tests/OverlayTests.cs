/*
 * Tests the static layout and state helpers behind the overlay indicator and the result panel with
 * plain values, so no window is created. The checks cover clamping saved panel bounds onto a work
 * area, choosing the indicator scale, deciding visibility, the start/stop icon and redo from
 * AppState, DarkTheme's rounded paths for degenerate sizes, and the processing hint text.
 */
using System.Drawing;
using SELVILOR.App.Core;
using SELVILOR.App.Localization;
using SELVILOR.App.UI;

namespace SELVILOR.App.Tests;

public sealed class OverlayTests
{
    /// <summary>
    /// The expected rectangles below are worked out from this right edge of 1920 and bottom of
    /// 1040.
    /// </summary>
    private static readonly Rectangle WorkArea = new(0, 0, 1920, 1040);

    [Fact]
    public void Saved_result_panel_bounds_that_fit_stay_as_they_are()
    {
        var saved = new Rectangle(100, 200, 500, 400);

        // 100+500 and 200+400 both fit inside 1920×1040, and 500×400 is above the 380×300 minimum,
        // so nothing moves.
        Assert.Equal(saved, ResultPanelBounds.Clamp(saved, WorkArea, 380, 300));
    }

    [Fact]
    public void Saved_result_panel_bounds_off_screen_are_moved_onto_the_working_area()
    {
        // Left on a monitor that is gone (x beyond the right edge, y above the top).
        var clamped = ResultPanelBounds.Clamp(new Rectangle(2500, -80, 500, 400), WorkArea, 380, 300);

        // The right edge 2500+500 overflows 1920, so x becomes 1920−500 = 1420; y −80 is raised to
        // 0; the size is kept.
        Assert.Equal(new Rectangle(1420, 0, 500, 400), clamped);
    }

    [Fact]
    public void Result_panel_bounds_are_cut_to_the_working_area_but_never_below_the_minimum()
    {
        var tooBig = ResultPanelBounds.Clamp(new Rectangle(0, 0, 3000, 2000), WorkArea, 380, 300);
        var tooSmall = ResultPanelBounds.Clamp(new Rectangle(10, 10, 100, 50), WorkArea, 380, 300);

        // The oversized panel is cut to the whole work area; the undersized one grows to the
        // 380×300 minimum and keeps its position, since 10+380 and 10+300 still fit.
        Assert.Equal(new Rectangle(0, 0, 1920, 1040), tooBig);
        Assert.Equal(new Rectangle(10, 10, 380, 300), tooSmall);
    }

    [Fact]
    public void Overlay_scale_zero_or_unlisted_follows_the_screen_width_and_a_listed_percent_stays()
    {
        // Zero means automatic, stepping with screen width: 1280 gives 100, 1920 gives 125, 3840
        // gives 150. 33 is not a listed percent, so 2560 is treated as automatic and gets 125,
        // while the listed 175 is kept even on a 1280 screen.
        Assert.Equal(100, OverlayIndicatorForm.EffectiveScalePercent(0, 1280));
        Assert.Equal(125, OverlayIndicatorForm.EffectiveScalePercent(0, 1920));
        Assert.Equal(150, OverlayIndicatorForm.EffectiveScalePercent(0, 3840));
        Assert.Equal(125, OverlayIndicatorForm.EffectiveScalePercent(33, 2560));
        Assert.Equal(175, OverlayIndicatorForm.EffectiveScalePercent(175, 1280));
    }

    [Fact]
    public void Fixed_presence_shows_the_overlay_always_automatic_only_in_a_session_and_collapsed_never()
    {
        // Collapsed wins over fixed presence; without fixed presence only Recording and Processing
        // show the overlay here.
        Assert.True(OverlayIndicatorForm.ShouldShow(AppState.Idle, fixedPresence: true, collapsed: false));
        Assert.False(OverlayIndicatorForm.ShouldShow(AppState.Idle, fixedPresence: false, collapsed: false));
        Assert.True(OverlayIndicatorForm.ShouldShow(AppState.Recording, fixedPresence: false, collapsed: false));
        Assert.True(OverlayIndicatorForm.ShouldShow(AppState.Processing, fixedPresence: false, collapsed: false));
        Assert.False(OverlayIndicatorForm.ShouldShow(AppState.Recording, fixedPresence: true, collapsed: true));
    }

    [Fact]
    public void Start_stop_shows_the_microphone_when_idle_redo_when_redo_ready_and_stop_otherwise()
    {
        // Preparing already counts as a running session, so it shows stop rather than the
        // microphone.
        Assert.Equal(OverlayAiIconKind.MicStart, OverlayIndicatorForm.StartStopKind(AppState.Idle));
        Assert.Equal(OverlayAiIconKind.StopSquare, OverlayIndicatorForm.StartStopKind(AppState.Preparing));
        Assert.Equal(OverlayAiIconKind.StopSquare, OverlayIndicatorForm.StartStopKind(AppState.Recording));
        Assert.Equal(OverlayAiIconKind.StopSquare, OverlayIndicatorForm.StartStopKind(AppState.Processing));
        Assert.Equal(OverlayAiIconKind.RedoLast, OverlayIndicatorForm.StartStopKind(AppState.RedoReady));
    }

    [Fact]
    public void Rounded_paths_are_made_for_a_collapsed_control_too()
    {
        // The radius of 8 is larger than the zero width or height, yet both calls still return
        // paths with points.
        using var rect = DarkTheme.RoundedRect(new Rectangle(0, 0, 0, 20), 8);
        using var path = DarkTheme.RoundedPath(new RectangleF(0, 0, 30, 0), 8f);
        Assert.True(rect.PointCount > 0 && path.PointCount > 0);
    }

    [Fact]
    public void Redo_is_enabled_when_idle_with_a_kept_recording_and_in_redo_ready_only()
    {
        // RedoReady enables redo even without a kept recording, while Idle needs one and active
        // states never allow it.
        Assert.True(OverlayIndicatorForm.RedoEnabled(AppState.Idle, recordingAvailable: true));
        Assert.False(OverlayIndicatorForm.RedoEnabled(AppState.Idle, recordingAvailable: false));
        Assert.False(OverlayIndicatorForm.RedoEnabled(AppState.Recording, recordingAvailable: true));
        Assert.False(OverlayIndicatorForm.RedoEnabled(AppState.Processing, recordingAvailable: true));
        Assert.True(OverlayIndicatorForm.RedoEnabled(AppState.RedoReady, recordingAvailable: false));
    }

    [Fact]
    public void Processing_hint_counts_down_then_says_still_working_then_long_text()
    {
        // Other tests switch the UI language, so either language's text is accepted.
        static string[] Either(string key, params object[] args) =>
        [
            string.Format(Lang.Get("hu", key), args),
            string.Format(Lang.Get("en", key), args),
        ];

        // An estimate of 40 with 0.5 elapsed counts down in seconds; 150 with nothing elapsed is
        // shown as 3 minutes; at 45 elapsed, past the 40 estimate, it says still working, and at
        // 100 it switches to the long text.
        Assert.Contains(OverlayIndicatorForm.ProcessingHint(40, 0.5), Either("overlay_eta_seconds", 40));
        Assert.Contains(OverlayIndicatorForm.ProcessingHint(150, 0), Either("overlay_eta_minutes", 3));
        Assert.Contains(OverlayIndicatorForm.ProcessingHint(40, 45), Either("overlay_still_working"));
        Assert.Contains(OverlayIndicatorForm.ProcessingHint(40, 100), Either("overlay_still_working_long"));
    }
}
