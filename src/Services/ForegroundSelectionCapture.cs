/*
 * Captures the text selected in the foreground window by sending a simulated Ctrl+C on a dedicated
 * STA thread and reading the clipboard, while keeping the user's own clipboard content.
 * CaptureAsync hands CaptureCore to RunOnStaAsync. CaptureCore first saves every clipboard format
 * and records the clipboard sequence number. It then releases held modifier keys, sends Ctrl+C,
 * and polls the sequence number to learn whether any copy happened before it reads text. Whatever
 * the outcome, including an exception, the finally block writes the saved content back, or clears
 * the clipboard if nothing could be saved. ReleaseHotkeyModifiers lets other callers run the same
 * key-release step.
 */
using System.Runtime.InteropServices;
using System.Threading;
using Forms = System.Windows.Forms;
using SELVILOR.App.Hotkeys;

namespace SELVILOR.App.Services;

/// <summary>
/// Egyetlen implementáció a hotkey ("másolt szöveg") és a tálca-tooltip ("WF / Másolt szöveg")
/// elérési útvonalához.
/// </summary>
internal static class ForegroundSelectionCapture
{
    const string LogPrefix = "QuickAdd capture:";
    /// <summary>
    /// Modifier release is checked every 15 ms for up to 500 ms, and the sequence number every 30
    /// ms for up to 1000 ms. Clipboard writes are tried up to 5 times, 30 ms apart.
    /// </summary>
    const int ReleaseWaitTimeoutMs = 500;
    const int ReleaseWaitIntervalMs = 15;
    const int SeqPollTimeoutMs = 1000;
    const int SeqPollIntervalMs = 30;
    const int ClipboardRetryCount = 5;
    const int ClipboardRetryDelayMs = 30;

    /// <summary>
    /// Windows Forms clipboard access needs an STA thread, so the whole capture runs on a fresh
    /// one. The token is checked only before CaptureCore starts, not while it runs.
    /// </summary>
    public static Task<SelectionCaptureResult> CaptureAsync(CancellationToken cancellationToken = default) =>
        RunOnStaAsync(CaptureCore, cancellationToken);

    static SelectionCaptureResult CaptureCore()
    {
        LogForegroundWindow();
        // The snapshot is taken before any simulated copy so that the finally block can put the
        // original clipboard back, even on NoSelection or an exception.
        var saved = SaveClipboard();
        try
        {
            // The number is read before Ctrl+C because a later change is the only proof that a
            // copy occurred. The clipboard text alone can't show this, since it may already equal
            // the selection.
            var seqBefore = NativeMethods.GetClipboardSequenceNumber();
            AppLogger.Info($"{LogPrefix} clipboard sequence before = {seqBefore}");

            // Hotkey-ből indítva a felhasználó még lenyomva tarthatja a modifiereket
            // (Ctrl/Alt/Shift/Win); explicit key-up-ot injektálunk, és megvárjuk, amíg
            // felengedettnek látszanak, mielőtt a Ctrl+C-t elküldjük.
            var released = NeutralizeHeldModifiers();
            AppLogger.Info("QuickAdd capture: modifier release = " + (released ? "released" : "TIMED OUT (still down)"));

            // Ctrl+C is sent even when the release wait timed out; the outcome is then judged only
            // by the sequence poll.
            SendCtrlC();
            if (!PollForSequenceChange(seqBefore, out var seqAfter, out var elapsedMs))
            {
                AppLogger.Info($"{LogPrefix} sequence did NOT change after {elapsedMs} ms " +
                               $"(before={seqBefore}, after={seqAfter}) → NoSelection (no copy happened — " +
                               "empty selection or elevated window)");
                return SelectionCaptureResult.NoSelection;
            }

            AppLogger.Info($"{LogPrefix} sequence changed in {elapsedMs} ms (before={seqBefore}, after={seqAfter})");

            // A sequence change with no text format, or with empty text, still ends as NoSelection
            // rather than Failed.
            var text = TryGetClipboardText();
            if (string.IsNullOrEmpty(text))
            {
                AppLogger.Info($"{LogPrefix} clipboard changed but no text payload → NoSelection " +
                               "(copied non-text content)");
                return SelectionCaptureResult.NoSelection;
            }

            AppLogger.Info($"{LogPrefix} captured text length = {text.Length} → Captured");
            return SelectionCaptureResult.Captured(text);
        }
        catch (Exception ex)
        {
            // Exceptions become Failed, which is distinct from NoSelection, and they still reach
            // the clipboard restore in the finally block.
            AppLogger.Error($"{LogPrefix} FAILED with exception: {ex}");
            return SelectionCaptureResult.Failed;
        }
        finally
        {
            RestoreClipboard(saved);
        }
    }

    static void LogForegroundWindow()
    {
        try
        {
            // Only diagnostics; a failure here is logged as a warning and never stops the capture.
            var hwnd = NativeMethods.GetForegroundWindow();
            AppLogger.Info($"{LogPrefix} handler entered; foreground hWnd = 0x{hwnd.ToInt64():X}, " +
                           $"title = \"{GetWindowTitle(hwnd)}\"");
        }
        catch (Exception ex)
        {
            AppLogger.Warn("QuickAdd capture: could not read foreground window: " + ex.Message);
        }
    }

    static string GetWindowTitle(IntPtr hwnd)
    {
        try
        {
            // A zero handle means there is no foreground window. A window without title text
            // yields an empty string.
            if (hwnd == IntPtr.Zero) return "(none)";
            var len = NativeMethods.GetWindowTextLength(hwnd);
            if (len <= 0) return "";
            // Capacity len + 1 leaves room for the terminating null that GetWindowText writes, so
            // a title of len characters fits whole.
            var sb = new System.Text.StringBuilder(len + 1);
            NativeMethods.GetWindowText(hwnd, sb, sb.Capacity);
            return sb.ToString();
        }
        catch { return "(unknown)"; }
    }

    /// <summary>
    /// Sleeps before each read, so the earliest detection comes after about 30 ms, and a timeout
    /// takes about 33 reads. On timeout seqAfter holds the last value read, equal to seqBefore, for
    /// the caller's log line.
    /// </summary>
    static bool PollForSequenceChange(uint seqBefore, out uint seqAfter, out long elapsedMs)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        seqAfter = seqBefore;
        while (sw.ElapsedMilliseconds < SeqPollTimeoutMs)
        {
            System.Threading.Thread.Sleep(SeqPollIntervalMs);
            seqAfter = NativeMethods.GetClipboardSequenceNumber();
            if (seqAfter != seqBefore)
            {
                elapsedMs = sw.ElapsedMilliseconds;
                return true;
            }
        }
        elapsedMs = sw.ElapsedMilliseconds;
        return false;
    }

    // Shared release of held hotkey modifiers, also callable from outside this class.
    internal static bool ReleaseHotkeyModifiers() => NeutralizeHeldModifiers();

    // Modifierek felengedése, hogy a fizikailag még lenyomott hotkey-modifierek
    // (CTRL/ALT/SHIFT/WIN) ne zavarják a szimulált Ctrl+C-t. Minden listázott
    // billentyűre explicit key-up-ot küldünk, majd legfeljebb 500 ms-ig várunk,
    // amíg a Ctrl/Shift/Alt felengedettnek látszik.
    static readonly byte[] KeysToRelease = { 0x10, 0xA0, 0xA1, 0x11, 0xA2, 0xA3, 0x12, 0xA4, 0xA5, 0x5B, 0x5C, 0x44, 0x56 };

    /// <summary>
    /// Sends a key-up for every entry of KeysToRelease whatever its current state, then waits until
    /// Ctrl, Alt and Shift (generic, left and right) all read as up. Returns false if any is still
    /// down after 500 ms. A failure while sending is logged and the wait still runs. Only those
    /// three keys are checked in the wait.
    /// </summary>
    static bool NeutralizeHeldModifiers()
    {
        try
        {
            foreach (var vk in KeysToRelease)
                NativeMethods.keybd_event(vk, 0, NativeMethods.KEYEVENTF_KEYUP, UIntPtr.Zero);
        }
        catch (Exception ex) { AppLogger.Warn("QuickAdd capture: modifier neutralize failed: " + ex.Message); }

        var sw = System.Diagnostics.Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < ReleaseWaitTimeoutMs)
        {
            var ctrlDown = IsAnyDown(NativeMethods.VK_CONTROL, NativeMethods.VK_LCONTROL, NativeMethods.VK_RCONTROL);
            var altDown = IsAnyDown(NativeMethods.VK_MENU, NativeMethods.VK_LMENU, NativeMethods.VK_RMENU);
            var shiftDown = IsAnyDown(NativeMethods.VK_SHIFT, NativeMethods.VK_LSHIFT, NativeMethods.VK_RSHIFT);
            if (!ctrlDown && !shiftDown && !altDown) return true;
            System.Threading.Thread.Sleep(ReleaseWaitIntervalMs);
        }
        return false;
    }

    /// <summary>
    /// Bit 0x8000 of GetAsyncKeyState means the key is down now. A key whose query throws counts as
    /// up, and the loop returns true at the first key that reads down.
    /// </summary>
    static bool IsAnyDown(params int[] vkeys)
    {
        foreach (var v in vkeys)
        {
            try { if ((NativeMethods.GetAsyncKeyState(v) & 0x8000) != 0) return true; } catch { }
        }
        return false;
    }

    /// <summary>
    /// Injects Ctrl down, C down, C up, Ctrl up in that order; the closing key-ups keep Ctrl from
    /// staying logically pressed after the capture.
    /// </summary>
    static void SendCtrlC()
    {
        try
        {
            NativeMethods.keybd_event(NativeMethods.VK_CONTROL, 0, 0, UIntPtr.Zero);
            NativeMethods.keybd_event(NativeMethods.VK_C, 0, 0, UIntPtr.Zero);
            NativeMethods.keybd_event(NativeMethods.VK_C, 0, NativeMethods.KEYEVENTF_KEYUP, UIntPtr.Zero);
            NativeMethods.keybd_event(NativeMethods.VK_CONTROL, 0, NativeMethods.KEYEVENTF_KEYUP, UIntPtr.Zero);
        }
        catch (Exception ex) { AppLogger.Warn("QuickAdd capture: Ctrl+C simulation failed: " + ex.Message); }
    }

    static string? TryGetClipboardText()
    {
        // ContainsText is checked first so that a clipboard without text gives null. Read errors
        // also give null, which CaptureCore treats as NoSelection.
        try { return Forms.Clipboard.ContainsText() ? Forms.Clipboard.GetText() : null; }
        catch (Exception ex) { AppLogger.Warn("QuickAdd capture: clipboard text read failed: " + ex.Message); return null; }
    }

    /// <summary>
    /// Copies each format the clipboard holds natively, with its data, into a list; autoConvert
    /// false keeps converted variants out. A format whose read throws or returns null is skipped.
    /// If the whole read fails, the list comes back empty, and RestoreClipboard then clears the
    /// clipboard.
    /// </summary>
    static List<KeyValuePair<string, object>> SaveClipboard()
    {
        var list = new List<KeyValuePair<string, object>>();
        try
        {
            var data = Forms.Clipboard.GetDataObject();
            if (data == null) return list;
            foreach (var f in data.GetFormats(autoConvert: false))
            {
                try
                {
                    var val = data.GetData(f, autoConvert: false);
                    if (val != null) list.Add(new KeyValuePair<string, object>(f, val));
                }
                catch (Exception ex) { AppLogger.Warn($"{LogPrefix} clipboard save (format '{f}') failed: {ex.Message}"); }
            }
        }
        catch (Exception ex) { AppLogger.Warn("QuickAdd capture: clipboard save failed: " + ex.Message); }
        return list;
    }

    static void RestoreClipboard(List<KeyValuePair<string, object>> saved)
    {
        // An empty snapshot means there was nothing to keep, so the clipboard is cleared to drop
        // whatever the simulated copy put there.
        if (saved.Count == 0) { TryClipboard(() => Forms.Clipboard.Clear()); return; }
        // All saved formats go into one DataObject so that a single set call restores them
        // together. A format the DataObject rejects is logged and left out.
        var data = new Forms.DataObject();
        foreach (var (format, val) in saved)
        {
            try { data.SetData(format, val); }
            catch (Exception ex) { AppLogger.Warn($"{LogPrefix} clipboard restore (format '{format}') failed: {ex.Message}"); }
        }
        // copy: true asks Windows Forms to place the data on the system clipboard so that it stays
        // there after this process exits.
        TryClipboard(() => Forms.Clipboard.SetDataObject(data, copy: true));
    }

    /// <summary>
    /// Retries only on ExternalException, which comes up when another process holds the clipboard
    /// open: up to 5 tries with 30 ms sleeps, about 150 ms in total. Any other exception is logged
    /// and ends the attempts at once. After the fifth ExternalException the method returns without
    /// logging.
    /// </summary>
    static void TryClipboard(Action action)
    {
        for (var i = 0; i < ClipboardRetryCount; i++)
        {
            try { action(); return; }
            catch (ExternalException) { Thread.Sleep(ClipboardRetryDelayMs); }
            catch (Exception ex) { AppLogger.Warn("QuickAdd capture: clipboard operation failed: " + ex.Message); return; }
        }
    }

    /// <summary>
    /// Runs func on a new STA thread and passes its result or exception to the returned task
    /// through a TaskCompletionSource. IsBackground keeps the thread from holding the process open.
    /// A cancellation requested before the thread starts ends the task with
    /// OperationCanceledException.
    /// </summary>
    static Task<T> RunOnStaAsync<T>(Func<T> func, CancellationToken cancellationToken)
    {
        var tcs = new TaskCompletionSource<T>();
        var thread = new Thread(() =>
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                tcs.SetResult(func());
            }
            catch (Exception ex)
            {
                tcs.SetException(ex);
            }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();
        return tcs.Task;
    }
}
