using System.Drawing.Drawing2D;

namespace SELVILOR.App.UI;

/// <summary>
/// Highlighted call-out card: a top-down stack that sizes itself to its children, painted as a
/// rounded card tinted towards the accent colour with an accent strip down its left edge.
/// Callers set Padding so content clears the strip.
/// </summary>
internal sealed class DarkAccentCardPanel : FlowLayoutPanel
{
    private static readonly Color CardFill = DarkTheme.Blend(DarkTheme.Accent, DarkTheme.SurfaceElevated, 0.10);
    private static readonly Color CardBorder = DarkTheme.Blend(DarkTheme.Accent, DarkTheme.Border, 0.45);

    public DarkAccentCardPanel()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint
                 | ControlStyles.OptimizedDoubleBuffer
                 | ControlStyles.ResizeRedraw
                 | ControlStyles.UserPaint, true);
        FlowDirection = FlowDirection.TopDown;
        WrapContents = false;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        BackColor = CardFill;
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        // Painted from the fixed card colours, so a theme pass that makes nested panels
        // transparent does not change the card.
        DarkSurfacePanel.PaintCard(this, e.Graphics, CardFill, CardBorder);
        if (Height <= 2 * DarkTheme.SpaceSm)
            return;

        var g = e.Graphics;
        var previousSmoothing = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var strip = DarkTheme.RoundedPath(
                   new RectangleF(4, DarkTheme.SpaceSm, DarkTheme.AccentStripWidth, Height - 2 * DarkTheme.SpaceSm),
                   DarkTheme.AccentStripWidth / 2f))
        using (var brush = new SolidBrush(DarkTheme.Accent))
            g.FillPath(brush, strip);
        g.SmoothingMode = previousSmoothing;
    }
}
