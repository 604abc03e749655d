/*
 * Computes on-screen positions for context menus and their submenus from the working area of the
 * screen they land on. ShowBelowControl measures the menu, asks ResolveTopLeft for a corner below
 * the anchor with the anchor's top as the fallback, and shows the menu there. Submenus instead get
 * a flyout direction set on the item before they open.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SELVILOR.App.UI;

/// <summary>
/// Shows context menus below their anchor, above it when there is no room below, and inside the screen working area.
/// </summary>
internal static class ContextMenuPlacement
{
    public static void ShowBelowControl(ContextMenuStrip menu, Control anchor)
    {
        var anchorScreenPoint = anchor.PointToScreen(Point.Empty);
        var anchorBelowScreenPoint = anchor.PointToScreen(new Point(0, anchor.Height));
        var menuSize = GetPreferredMenuSize(menu);
        // The alternate point is the anchor's top, so a flip puts the menu's bottom edge on the
        // anchor's top edge.
        var topLeft = ResolveTopLeft(anchorBelowScreenPoint, anchorScreenPoint, menuSize, preferBelow: true);
        menu.Show(topLeft);
    }

    /// <summary>Chooses flyout direction so nested submenus stay in the working area.</summary>
    public static void ConfigureDropDownForWorkingArea(ToolStripDropDownItem item)
    {
        if (item.GetCurrentParent() is not { } host) return;

        var itemBounds = host.RectangleToScreen(item.Bounds);
        var workingArea = Screen.FromRectangle(itemBounds).WorkingArea;
        var dropSize = item.DropDown.GetPreferredSize(Size.Empty);

        var fitsRight = itemBounds.Right + dropSize.Width <= workingArea.Right;
        var fitsLeft = itemBounds.Left - dropSize.Width >= workingArea.Left;
        var fitsBelow = itemBounds.Bottom + dropSize.Height <= workingArea.Bottom;
        var fitsAbove = itemBounds.Top - dropSize.Height >= workingArea.Top;

        // A side changes only when the default side does not fit and the other one does; if
        // neither fits, the submenu keeps opening right or below.
        var openLeft = !fitsRight && fitsLeft;
        var openAbove = !fitsBelow && fitsAbove;

        item.DropDownDirection = openAbove
            ? openLeft ? ToolStripDropDownDirection.AboveLeft : ToolStripDropDownDirection.AboveRight
            : openLeft ? ToolStripDropDownDirection.Left : ToolStripDropDownDirection.Right;
    }

    internal static Point ResolveTopLeft(Point preferredTopLeft, Point alternateTopLeft, Size menuSize, bool preferBelow)
    {
        var workingArea = Screen.FromPoint(preferredTopLeft).WorkingArea;
        var x = preferredTopLeft.X;
        var y = preferredTopLeft.Y;

        if (preferBelow)
        {
            // Flip above when the menu would pass the bottom: anchor bottom 1000, anchor top 976,
            // menu 200 high and area bottom 1040 give 1200 > 1040, so y = 976 - 200 = 776.
            if (y + menuSize.Height > workingArea.Bottom)
                y = alternateTopLeft.Y - menuSize.Height;
        }
        else if (y < workingArea.Top)
        {
            y = alternateTopLeft.Y;
        }

        // Clamping runs after the flip, so a menu wider or taller than the area ends pinned to the
        // area's left or top edge.
        if (x + menuSize.Width > workingArea.Right)
            x = workingArea.Right - menuSize.Width;
        if (x < workingArea.Left)
            x = workingArea.Left;

        if (y + menuSize.Height > workingArea.Bottom)
            y = workingArea.Bottom - menuSize.Height;
        if (y < workingArea.Top) y = workingArea.Top;

        return new Point(x, y);
    }

    private static Size GetPreferredMenuSize(ContextMenuStrip menu)
    {
        var size = menu.PreferredSize;
        // Falls back to measuring when either dimension of the current preferred size is zero.
        if (size.Width > 0 && size.Height > 0) return size;
        return menu.GetPreferredSize(Size.Empty);
    }
}
