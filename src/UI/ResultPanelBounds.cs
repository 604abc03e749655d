namespace SELVILOR.App.UI;

/// <summary>Fits the result panel's remembered rectangle onto a screen's working area.</summary>
internal static class ResultPanelBounds
{
    /// <summary>
    /// The size is cut to the working area but never below the minimum; the position is then
    /// moved so the whole panel lies inside it (a panel wider or taller than the area keeps its
    /// left or top edge on the area's).
    /// </summary>
    public static Rectangle Clamp(Rectangle desired, Rectangle workArea, int minWidth, int minHeight)
    {
        int width = Math.Max(minWidth, Math.Min(desired.Width, workArea.Width));
        int height = Math.Max(minHeight, Math.Min(desired.Height, workArea.Height));
        int left = Math.Max(workArea.Left, Math.Min(desired.Left, workArea.Right - width));
        int top = Math.Max(workArea.Top, Math.Min(desired.Top, workArea.Bottom - height));
        return new Rectangle(left, top, width, height);
    }
}
