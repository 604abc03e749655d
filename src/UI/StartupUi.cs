namespace SELVILOR.App.UI;

/// <summary>
/// Foreground handling for windows that appear while the app is starting up or working in the
/// background (tray app, no main window), where a plain Show often lands behind the active app.
/// </summary>
internal static class StartupUi
{
    /// <summary>
    /// Restores, raises and activates <paramref name="form"/>. With
    /// <paramref name="demandsForeground"/> the form stays TopMost afterwards (the caller clears it to
    /// release the pin); otherwise TopMost is only pulsed and put back to its old value.
    /// </summary>
    public static void BringFormToFront(Form form, bool demandsForeground)
    {
        if (form.IsDisposed)
            return;

        try
        {
            if (form.WindowState == FormWindowState.Minimized)
                form.WindowState = FormWindowState.Normal;

            // Switching TopMost on raises the window above other apps even when the system
            // refuses to hand over the foreground to a background process.
            var wasTopMost = form.TopMost;
            form.TopMost = true;
            if (!demandsForeground)
                form.TopMost = wasTopMost;

            form.BringToFront();
            form.Activate();
        }
        catch (Exception ex)
        {
            AppLogger.Warn("BringFormToFront failed: " + ex.Message);
        }
    }
}
