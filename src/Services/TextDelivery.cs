using SELVILOR.App.Config;

namespace SELVILOR.App.Services;

/// <summary>
/// Hands the finished text to the user. With auto-paste on it goes sentence by sentence into the
/// target window (SentenceToTarget → PasteService); with it off nothing is pasted. Either way the
/// whole text ends on the clipboard. Returns the text as delivered.
/// </summary>
internal static class TextDelivery
{
    /// <summary>
    /// Time the target gets to read the last pasted sentence from the clipboard before the whole
    /// text replaces it there.
    /// </summary>
    private const int ClipboardSettleMs = 300;

    public static Task<string> DeliverFullTextAsync(AppConfig config, string text, CancellationToken ct) =>
        DeliverFromStreamAsync(config, SentenceToTarget.SingleChunk(text, ct), ct);

    public static async Task<string> DeliverFromStreamAsync(AppConfig config, IAsyncEnumerable<string> chunks, CancellationToken ct)
    {
        var paste = config.Output.AutoPasteAfterDictation;
        if (paste)
        {
            TargetWindowFocus.TryRestore();
            if (config.Output.PasteDelayMs > 0)
                await Task.Delay(config.Output.PasteDelayMs, ct).ConfigureAwait(false);
        }

        var delivered = await SentenceToTarget.RunFromStreamAsync(chunks, ct, pasteToTarget: paste).ConfigureAwait(false);
        if (string.IsNullOrEmpty(delivered))
            return delivered;

        // The text has been pasted by now, so a cancel no longer stops the clipboard update.
        if (paste)
            await Task.Delay(ClipboardSettleMs).ConfigureAwait(false);
        await PasteService.SetClipboardTextAsync(delivered).ConfigureAwait(false);
        AppLogger.Info($"Delivered {delivered.Length} chars ({(paste ? "pasted, " : "")}on clipboard)");
        return delivered;
    }
}
