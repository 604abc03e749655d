using SELVILOR.App.UI;

namespace SELVILOR.App.Services;

/// <summary>
/// One "Did you know…" tip. Id is what the tray education state stores; BodyKey is the caption;
/// CatalogIndex is the tip's 1-based place in the catalog ("Tip 3 / 20"); Icons are the overlay
/// buttons the tip talks about, drawn above the text.
/// </summary>
internal sealed record TrayEducationTip(
    string Id,
    string BodyKey,
    int CatalogIndex,
    IReadOnlyList<OverlayAiIconKind> Icons);

/// <summary>
/// Every tray education tip in the order a new user meets them. The ids are stored in config.yaml,
/// so an id must never change once released; a new tip goes anywhere in the list and is queued for
/// users who already have progress.
/// </summary>
internal static class TrayEducationCatalog
{
    public static IReadOnlyList<TrayEducationTip> Tips { get; } = Build(
        ("hotkey", [OverlayAiIconKind.MicStart, OverlayAiIconKind.StopSquare]),
        ("styles", [OverlayAiIconKind.RawTranscript, OverlayAiIconKind.FriendlyFace, OverlayAiIconKind.BusinessBriefcase]),
        ("privacy", [OverlayAiIconKind.PrivacyLock]),
        ("paste_target", []),
        ("lang_input", [OverlayAiIconKind.LangHu, OverlayAiIconKind.LangEn]),
        ("translate", [OverlayAiIconKind.TranslateHuEn]),
        ("redo_last", [OverlayAiIconKind.RedoLast]),
        ("cloud_vs_privacy", [OverlayAiIconKind.PrivacyLock]),
        ("pin_overlay", [OverlayAiIconKind.PinFixed]),
        ("result_panel", []),
        ("dictionary", []),
        ("tray_menu", []),
        ("change_while_recording", [OverlayAiIconKind.LangHu, OverlayAiIconKind.LangEn, OverlayAiIconKind.StopSquare]),
        ("processing_wait", []),
        ("max_duration", []),
        ("taskbar_park", []),
        ("overlay_size", []),
        ("referral", []),
        ("rating", []),
        ("auto_paste_toggle", []));

    public static int Count => Tips.Count;

    /// <summary>The tip with this id, or null when the catalog no longer has it.</summary>
    public static TrayEducationTip? Find(string? id) =>
        Tips.FirstOrDefault(tip => string.Equals(tip.Id, id, StringComparison.Ordinal));

    private static TrayEducationTip[] Build(params (string Id, OverlayAiIconKind[] Icons)[] entries) =>
        entries
            .Select((entry, index) => new TrayEducationTip(entry.Id, "tray_edu_" + entry.Id, index + 1, entry.Icons))
            .ToArray();
}
