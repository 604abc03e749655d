using SELVILOR.App.Config;
using SELVILOR.App.Localization;

namespace SELVILOR.App.Services;

/// <summary>What the tray, the hotkeys and the overlay do with the last dictation result.</summary>
internal static class LastDictationActions
{
    /// <summary>
    /// Pastes the last result again into the window in front (no session is running, so there is no
    /// earlier target to bring back). Throws when there is no result to paste.
    /// </summary>
    public static async Task RepasteAsync(AppConfig config)
    {
        var result = LastDictationResultStore.TryLoad();
        if (result is null || string.IsNullOrWhiteSpace(result.Text))
            throw new InvalidOperationException(Lang.T("notify_repaste_empty"));

        await PasteService.PasteTextAsync(result.Text, config.Output.PasteDelayMs, CancellationToken.None).ConfigureAwait(false);
        AppLogger.Info($"Last result re-pasted ({result.Text.Length} chars)");
    }
}
