using System.Threading;
using SELVILOR.App.Hotkeys;
using Forms = System.Windows.Forms;

namespace SELVILOR.App.Services;

/// <summary>
/// Pastes text into the target window: the text goes on the clipboard, the target is brought back
/// to the front, then Ctrl+V is sent. The text stays on the clipboard afterwards.
/// </summary>
internal static class PasteService
{
    private const int ClipboardRetryTimes = 10;
    private const int ClipboardRetryDelayMs = 30;
    private static readonly bool CopyOnSet = Environment.OSVersion.Platform == PlatformID.Win32NT;

    /// <param name="delayMs">Wait between bringing the target to the front and sending Ctrl+V.</param>
    public static async Task PasteTextAsync(string text, int delayMs, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        await SetClipboardTextAsync(text).ConfigureAwait(false);
        TargetWindowFocus.TryRestore();
        if (delayMs > 0)
            await Task.Delay(delayMs, ct).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();
        SendCtrlV();
    }

    /// <summary>
    /// The clipboard needs an STA thread, so the write runs on a short-lived one; copy: true keeps
    /// the text on the clipboard after that thread ends. Off Windows (Mono's X11 clipboard) the
    /// program's own window serves the text whatever thread set it, and copy would hand it to GTK,
    /// whose selection window nobody serves; there it is false. A clipboard held open by another
    /// program is retried 10 times, 30 ms apart, before the error is thrown.
    /// </summary>
    public static Task SetClipboardTextAsync(string text)
    {
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try
            {
                Forms.Clipboard.SetDataObject(text, CopyOnSet, ClipboardRetryTimes, ClipboardRetryDelayMs);
                tcs.SetResult(true);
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

    /// <summary>Ctrl down, V down, V up, Ctrl up — any other order would not form the chord.</summary>
    private static void SendCtrlV()
    {
        NativeMethods.keybd_event(NativeMethods.VK_CONTROL, 0, 0, UIntPtr.Zero);
        NativeMethods.keybd_event(NativeMethods.VK_V, 0, 0, UIntPtr.Zero);
        NativeMethods.keybd_event(NativeMethods.VK_V, 0, NativeMethods.KEYEVENTF_KEYUP, UIntPtr.Zero);
        NativeMethods.keybd_event(NativeMethods.VK_CONTROL, 0, NativeMethods.KEYEVENTF_KEYUP, UIntPtr.Zero);
    }
}
