namespace SELVILOR.App.UI;

/// <summary>
/// Shared placement helpers for standalone dialogs: owner-adjacent layout and pin-to-foreground
/// so UI takeovers stay above other applications until the user dismisses them.
/// </summary>
internal static class FormPlacement
{
    private const int Gap = 14;

    /// <summary>Opens a child dialog adjacent to its owner, kept on the owner's screen.</summary>
    public static void ShowBesideOwner(Form child, Form owner)
    {
        child.StartPosition = FormStartPosition.Manual;
        // The owner keeps the dialog above it and minimizes it with it, so no separate taskbar
        // button is needed.
        child.Owner = owner;
        child.ShowInTaskbar = false;
        // The handle is created before setting bounds so the size used for placement is final
        // before the first show.
        if (!child.IsHandleCreated)
        {
            child.CreateControl();
        }
        child.Bounds = ComputeBesideBounds(child, owner);
        child.Show(owner);
        BringToForeground(child);
    }

    /// <summary>Pins a form above other apps until the caller clears TopMost.</summary>
    public static void BringToForeground(Form form)
    {
        try
        {
            if (form.WindowState == FormWindowState.Minimized)
            {
                form.WindowState = FormWindowState.Normal;
            }
            // TopMost stays set after this returns; the caller must clear it to release the pin.
            form.TopMost = true;
            form.Activate();
            form.BringToFront();
            form.Focus();
        }
        catch (Exception ex)
        {
            AppLogger.Warn("BringToForeground failed: " + ex.Message);
        }
    }

    private static Rectangle ComputeBesideBounds(Form child, Form owner)
    {
        Rectangle work = Screen.FromControl(owner).WorkingArea;
        Size size = child.Size;

        // Try right of the owner first, then the left; if neither fits, clamp into the working
        // area. Example: work 0..1920, owner right 1500, width 520: 1514+520 exceeds 1920, so x =
        // owner.Left-14-520.
        int x = owner.Right + Gap;
        if (x + size.Width > work.Right)
        {
            x = owner.Left - Gap - size.Width;
        }
        if (x < work.Left)
        {
            x = work.Left;
        }
        if (x + size.Width > work.Right)
        {
            x = Math.Max(work.Left, work.Right - size.Width);
        }

        int y = owner.Top;
        // Aligned to the owner's top, shifted up if the bottom would overflow, never above the
        // working area's top.
        if (y + size.Height > work.Bottom)
        {
            y = Math.Max(work.Top, work.Bottom - size.Height);
        }
        if (y < work.Top)
        {
            y = work.Top;
        }

        return new Rectangle(x, y, size.Width, size.Height);
    }
}
