using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using SELVILOR.App.Config;

namespace SELVILOR.App.Services;

/// <summary>
/// When a tray education tip may appear and what the user's answer does to the series. A tip is
/// offered a short while after a successful dictation, at most MaxPerLocalDay a day and never
/// sooner than MinInterval after the last one. The queue holds the tips still to show, front
/// first: accepting removes the front tip for good, deferring moves it to the back, turning the
/// series off stops it. KnownIds remembers every catalog tip the queue was ever filled with, so a
/// tip added to the catalog later is queued once and an accepted tip never comes back.
/// </summary>
internal static class TrayEducationPolicy
{
    /// <summary>Pause between a successful dictation and the tip, so the pasted text comes first.</summary>
    public static readonly TimeSpan ShowDelayAfterSuccess = TimeSpan.FromSeconds(4);

    /// <summary>Shortest gap between two tips.</summary>
    public static readonly TimeSpan MinInterval = TimeSpan.FromHours(1);

    /// <summary>Tips shown on one local calendar day at most.</summary>
    public const int MaxPerLocalDay = 2;

    /// <summary>False when the series is off, today's tips are used up, or the last tip was too recent.</summary>
    public static bool CanPresent(TrayEducationConfig state, DateTimeOffset nowUtc, TimeZoneInfo timeZone)
    {
        if (state.Disabled)
            return false;
        if (state.ShownOnLocalDate == LocalDate(nowUtc, timeZone) && state.ShownOnDateCount >= MaxPerLocalDay)
            return false;
        return state.LastShownAtUtc is not { } last || nowUtc - last >= MinInterval;
    }

    /// <summary>
    /// The id of the next tip. Before looking, the queue is brought up to date with the catalog:
    /// tips not yet in KnownIds are appended in catalog order, ids the catalog dropped are removed.
    /// </summary>
    public static bool TryPeek(TrayEducationConfig state, [NotNullWhen(true)] out string? tipId)
    {
        var queue = state.Queue ??= new List<string>();
        var known = state.KnownIds ??= new List<string>();
        foreach (var tip in TrayEducationCatalog.Tips)
        {
            if (known.Contains(tip.Id))
                continue;
            known.Add(tip.Id);
            queue.Add(tip.Id);
        }

        queue.RemoveAll(id => TrayEducationCatalog.Find(id) == null);
        tipId = queue.Count > 0 ? queue[0] : null;
        return tipId != null;
    }

    /// <summary>Counts a tip as shown now, for the daily cap and the spacing.</summary>
    public static void MarkPresented(TrayEducationConfig state, DateTimeOffset nowUtc, TimeZoneInfo timeZone)
    {
        var today = LocalDate(nowUtc, timeZone);
        if (state.ShownOnLocalDate == today)
        {
            state.ShownOnDateCount++;
        }
        else
        {
            state.ShownOnLocalDate = today;
            state.ShownOnDateCount = 1;
        }

        state.LastShownAtUtc = nowUtc;
    }

    /// <summary>The user took the front tip ("Got it"): it leaves the queue, and the spacing runs from now.</summary>
    public static void AcknowledgeFront(TrayEducationConfig state, DateTimeOffset nowUtc)
    {
        if (state.Queue is { Count: > 0 } queue)
            queue.RemoveAt(0);
        state.LastShownAtUtc = nowUtc;
    }

    /// <summary>The front tip was closed without an answer: it goes to the back and comes again later.</summary>
    public static void DeferFront(TrayEducationConfig state)
    {
        if (state.Queue is not { Count: > 1 } queue)
            return;
        var front = queue[0];
        queue.RemoveAt(0);
        queue.Add(front);
    }

    /// <summary>"Don't show again": no more tips; the usage tips window still lists them all.</summary>
    public static void Disable(TrayEducationConfig state) => state.Disabled = true;

    private static string LocalDate(DateTimeOffset nowUtc, TimeZoneInfo timeZone) =>
        TimeZoneInfo.ConvertTime(nowUtc, timeZone).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}
