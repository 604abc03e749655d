using System.Drawing.Drawing2D;

namespace SELVILOR.App.UI;

/// <summary>
/// Title-bar close glyph: a thin "×" over the title bar's own chrome, with a red chip behind it
/// while hovered or pressed. Not a tab stop, so it never takes focus or the Enter key.
/// </summary>
internal sealed class DarkCloseButton : Control
{
    private const int ChipInset = 7;
    private const int ChipRadius = 6;
    private const float GlyphHalf = 5f;

    private static readonly Color DangerPressed = Color.FromArgb(210, 56, 56);

    private bool _hover;
    private bool _pressed;

    public DarkCloseButton()
    {
        SetStyle(ControlStyles.UserPaint
                 | ControlStyles.AllPaintingInWmPaint
                 | ControlStyles.OptimizedDoubleBuffer
                 | ControlStyles.ResizeRedraw
                 | ControlStyles.SupportsTransparentBackColor, true);
        SetStyle(ControlStyles.Selectable, false);
        TabStop = false;
        BackColor = Color.Transparent;
        Cursor = Cursors.Hand;
        Size = new Size(42, 42);
        AccessibleRole = AccessibleRole.PushButton;
        AccessibleName = "Close";
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        base.OnMouseEnter(e);
        _hover = true;
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hover = false;
        _pressed = false;
        Invalidate();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left)
            return;
        _pressed = true;
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        _pressed = false;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        var previousSmoothing = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        var chip = Rectangle.Inflate(ClientRectangle, -ChipInset, -ChipInset);
        if ((_hover || _pressed) && chip.Width > 0 && chip.Height > 0)
        {
            using var path = DarkTheme.RoundedRect(chip, ChipRadius);
            using var fill = new SolidBrush(_pressed ? DangerPressed : DarkTheme.Danger);
            g.FillPath(fill, path);
        }

        var cx = Width / 2f;
        var cy = Height / 2f;
        var color = !Enabled ? DarkTheme.IconDisabled
            : _hover || _pressed ? DarkTheme.IconActive
            : DarkTheme.IconIdle;
        using (var pen = new Pen(color, 1.6f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
        {
            g.DrawLine(pen, cx - GlyphHalf, cy - GlyphHalf, cx + GlyphHalf, cy + GlyphHalf);
            g.DrawLine(pen, cx + GlyphHalf, cy - GlyphHalf, cx - GlyphHalf, cy + GlyphHalf);
        }

        g.SmoothingMode = previousSmoothing;
        base.OnPaint(e);
    }
}
