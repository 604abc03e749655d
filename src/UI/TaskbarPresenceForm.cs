/*
 * A 1×1 window placed far off-screen and kept minimized, which exists only to give the application
 * a taskbar button. It is set to minimized at construction, load and first show. Once its handle
 * exists, the restore, move, size, minimize, maximize and close entries are removed from its
 * system menu. WndProc turns restore and maximize commands into LeftClickRequested and minimizes
 * again, swallows move, size, minimize and close, and passes every other message to the base
 * class.
 */
namespace SELVILOR.App.UI;

/// <summary>
/// Hidden, minimized window that provides a normal taskbar entry (no main window).
/// Restore / Maximize requests from the taskbar raise <see cref="LeftClickRequested"/>;
/// the other window commands are removed from the system menu and ignored.
/// </summary>
internal sealed class TaskbarPresenceForm : Form
{
    private const int WM_SYSCOMMAND = 0x112;

    private const nint SC_RESTORE = 0xF120;
    private const nint SC_MAXIMIZE = 0xF030;
    private const nint SC_MOVE = 0xF010;
    private const nint SC_SIZE = 0xF000;
    private const nint SC_MINIMIZE = 0xF020;
    private const nint SC_CLOSE = 0xF060;

    private const uint MF_BYCOMMAND = 0x00000000;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern nint GetSystemMenu(nint hWnd, bool bRevert);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool RemoveMenu(nint hMenu, uint uPosition, uint uFlags);

    public event Action? LeftClickRequested;

    public TaskbarPresenceForm()
    {
        FormBorderStyle = FormBorderStyle.Sizable;
        ShowInTaskbar = true;
        Text = "GarriRa";
        Icon = TrayIconFactory.CreateIcon();
        ClientSize = new Size(1, 1);
        StartPosition = FormStartPosition.Manual;
        // Together with the 1×1 client size, the far-off-screen position keeps the window out of
        // sight even if it is briefly restored.
        Location = new Point(-32000, -32000);
        WindowState = FormWindowState.Minimized;
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Minimized is set again at load and at first show so that the form ends up minimized once
        // it is visible.
        WindowState = FormWindowState.Minimized;
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        WindowState = FormWindowState.Minimized;
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // The system menu can only be edited once a window handle exists, so it is rebuilt each
        // time a handle is created.
        BuildSystemMenu();
    }

    /// <summary>Removes Restore, Move, Size, Minimize, Maximize and Close from the system menu.</summary>
    private void BuildSystemMenu()
    {
        var hMenu = GetSystemMenu(Handle, false);
        // If no menu handle is returned, the menu is left as it is.
        if (hMenu == IntPtr.Zero)
            return;

        RemoveMenu(hMenu, (uint)SC_RESTORE, MF_BYCOMMAND);
        RemoveMenu(hMenu, (uint)SC_MOVE, MF_BYCOMMAND);
        RemoveMenu(hMenu, (uint)SC_SIZE, MF_BYCOMMAND);
        RemoveMenu(hMenu, (uint)SC_MINIMIZE, MF_BYCOMMAND);
        RemoveMenu(hMenu, (uint)SC_MAXIMIZE, MF_BYCOMMAND);
        RemoveMenu(hMenu, (uint)SC_CLOSE, MF_BYCOMMAND);
    }

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WM_SYSCOMMAND)
        {
            // The system uses the low four bits of wParam internally, so they are masked off
            // before the command is compared.
            var cmd = m.WParam.ToInt64() & 0xFFF0;
            if (cmd == SC_RESTORE || cmd == SC_MAXIMIZE)
            {
                LeftClickRequested?.Invoke();
                // The window is minimized again right after raising the event, so it never appears
                // on screen.
                WindowState = FormWindowState.Minimized;
                return;
            }
            // These commands are not passed to the base window procedure, so they have no effect.
            if (cmd is SC_MOVE or SC_SIZE or SC_MINIMIZE or SC_CLOSE)
                return; // consume
        }
        base.WndProc(ref m);
    }
}
