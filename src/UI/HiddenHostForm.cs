/*
 * A window that is never shown but still gets a native handle, so it can receive WM_HOTKEY
 * messages and raise HotkeyPressed with each message's wParam.
 */
using System.Windows.Forms;

namespace SELVILOR.App.UI;

/// <summary>Invisible window that receives WM_HOTKEY.</summary>
internal sealed class HiddenHostForm : Form
{
    public event Action<int>? HotkeyPressed;

    public HiddenHostForm()
    {
        ShowInTaskbar = false;
        FormBorderStyle = FormBorderStyle.None;
        Opacity = 0;
        Size = new System.Drawing.Size(0, 0);
        StartPosition = FormStartPosition.Manual;
        Location = new System.Drawing.Point(-32000, -32000);
    }

    protected override void WndProc(ref Message m)
    {
        const int WM_HOTKEY = 0x0312;
        if (m.Msg == WM_HOTKEY)
        {
            // Hotkey messages are consumed here and never reach base.WndProc.
            HotkeyPressed?.Invoke(m.WParam.ToInt32());
            return;
        }

        base.WndProc(ref m);
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        if (!IsHandleCreated)
        {
            _ = Handle;
        }
    }

    /// <summary>
    /// Creates the handle when asked to show, then always passes false, so the window stays hidden
    /// but can still receive messages.
    /// </summary>
    protected override void SetVisibleCore(bool value)
    {
        if (!IsHandleCreated)
        {
            CreateHandle();
        }

        base.SetVisibleCore(false);
    }
}
