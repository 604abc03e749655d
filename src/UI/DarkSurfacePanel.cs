using System.Drawing.Drawing2D;

namespace SELVILOR.App.UI;

/// <summary>
/// Rounded card in one fill colour with a hairline frame and a faint top highlight. BackColor is
/// the fill, so children that keep their own background (text boxes) blend into the card;
/// the corners outside the rounding show the nearest opaque ancestor's colour.
/// </summary>
internal class DarkSurfacePanel : Panel
{
    private const int Radius = 10;

    public DarkSurfacePanel(Color fill)
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint
                 | ControlStyles.OptimizedDoubleBuffer
                 | ControlStyles.ResizeRedraw
                 | ControlStyles.UserPaint, true);
        Fill = fill;
        BackColor = fill;
    }

    /// <summary>The card colour, painted whatever BackColor a theme pass later gives the panel.</summary>
    public Color Fill { get; }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        PaintCard(this, e.Graphics, Fill, DarkTheme.Border);
    }

    /// <summary>Paints a rounded card over the control's whole client area.</summary>
    internal static void PaintCard(Control control, Graphics g, Color fill, Color border)
    {
        var bounds = control.ClientRectangle;
        if (bounds.Width <= 2 || bounds.Height <= 2)
            return;

        using (var outside = new SolidBrush(OpaqueAncestorColor(control)))
            g.FillRectangle(outside, bounds);

        var previousSmoothing = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        var card = new RectangleF(0.5f, 0.5f, bounds.Width - 1, bounds.Height - 1);
        using (var path = DarkTheme.RoundedPath(card, Radius))
        {
            using (var brush = new SolidBrush(fill))
                g.FillPath(brush, path);
            using (var pen = new Pen(border))
                g.DrawPath(pen, path);
        }

        // The highlight stops at the corner radius so it does not cross the curves.
        if (bounds.Width > Radius * 2 + 2)
        {
            using var highlight = new Pen(DarkTheme.TopHighlight);
            g.DrawLine(highlight, Radius, 1.5f, bounds.Width - Radius, 1.5f);
        }

        g.SmoothingMode = previousSmoothing;
    }

    /// <summary>The first ancestor colour that is not (partly) transparent; Background if none.</summary>
    private static Color OpaqueAncestorColor(Control control)
    {
        for (var parent = control.Parent; parent is not null; parent = parent.Parent)
        {
            if (parent.BackColor.A == 255)
                return parent.BackColor;
        }

        return DarkTheme.Background;
    }
}
