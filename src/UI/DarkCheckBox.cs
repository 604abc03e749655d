using System.Drawing.Drawing2D;

namespace SELVILOR.App.UI;

/// <summary>
/// Owner-drawn checkbox in the dark palette: a rounded box (accent fill and white tick when
/// checked) followed by word-wrapped text. With AutoSize off and docked top or bottom, the height
/// follows the wrapped text, so a box stretched to a column shows every line.
/// </summary>
internal sealed class DarkCheckBox : CheckBox
{
    private const int BoxSize = 16;
    private const int BoxRadius = 4;
    private const int TextGap = 8;

    private bool _hover;
    private bool _fittingHeight;

    public DarkCheckBox()
    {
        SetStyle(ControlStyles.UserPaint
                 | ControlStyles.AllPaintingInWmPaint
                 | ControlStyles.OptimizedDoubleBuffer
                 | ControlStyles.ResizeRedraw
                 | ControlStyles.SupportsTransparentBackColor, true);
        ForeColor = DarkTheme.TextPrimary;
        Cursor = Cursors.Hand;
    }

    private TextFormatFlags TextFlags =>
        TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl | TextFormatFlags.NoPadding |
        (UseMnemonic ? TextFormatFlags.HidePrefix : TextFormatFlags.NoPrefix);

    private int TextLeft => BoxSize + TextGap;

    public override Size GetPreferredSize(Size proposedSize)
    {
        // A positive proposed width wraps the text to it; otherwise the text stays on one line.
        var textWidth = proposedSize.Width > TextLeft ? proposedSize.Width - TextLeft - Padding.Horizontal : int.MaxValue;
        var text = MeasureText(textWidth);
        return new Size(
            TextLeft + text.Width + Padding.Horizontal + 2,
            Math.Max(BoxSize + 4, text.Height + 6) + Padding.Vertical);
    }

    private Size MeasureText(int width)
    {
        if (string.IsNullOrEmpty(Text))
            return new Size(0, Font.Height);
        var flags = width == int.MaxValue ? TextFlags & ~TextFormatFlags.WordBreak : TextFlags;
        return TextRenderer.MeasureText(Text, Font, new Size(width, int.MaxValue), flags);
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        FitHeightToWidth();
    }

    protected override void OnDockChanged(EventArgs e)
    {
        base.OnDockChanged(e);
        FitHeightToWidth();
    }

    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        FitHeightToWidth();
    }

    protected override void OnFontChanged(EventArgs e)
    {
        base.OnFontChanged(e);
        FitHeightToWidth();
    }

    private void FitHeightToWidth()
    {
        // Fill, Left and Right docks and undocked boxes with a set size keep the height they are
        // given; only a top or bottom dock leaves the height to the control.
        if (_fittingHeight || AutoSize || Width <= TextLeft || Dock is not (DockStyle.Top or DockStyle.Bottom))
            return;

        _fittingHeight = true;
        try
        {
            var height = GetPreferredSize(new Size(Width, 0)).Height;
            if (height != Height)
                Height = height;
        }
        finally
        {
            _fittingHeight = false;
        }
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
        Invalidate();
    }

    protected override void OnGotFocus(EventArgs e)
    {
        base.OnGotFocus(e);
        Invalidate();
    }

    protected override void OnLostFocus(EventArgs e)
    {
        base.OnLostFocus(e);
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        var content = new Rectangle(
            Padding.Left, Padding.Top,
            Math.Max(0, Width - Padding.Horizontal), Math.Max(0, Height - Padding.Vertical));

        // The text block is placed by TextAlign's vertical part; the box lines up with its first
        // line.
        var textWidth = Math.Max(1, content.Width - TextLeft);
        var textSize = MeasureText(textWidth);
        var textHeight = Math.Min(textSize.Height, content.Height);
        var textTop = VerticalAlignment() switch
        {
            VerticalAlign.Top => content.Top,
            VerticalAlign.Bottom => content.Bottom - textHeight,
            _ => content.Top + (content.Height - textHeight) / 2,
        };
        var firstLine = Math.Min(Font.Height, textHeight > 0 ? textHeight : Font.Height);
        var box = new Rectangle(content.Left, textTop + (firstLine - BoxSize) / 2, BoxSize, BoxSize);
        if (box.Top < content.Top) box.Y = content.Top;

        DrawBox(g, box);

        if (!string.IsNullOrEmpty(Text))
        {
            // The bounds run to the bottom of the control rather than the measured height, so
            // descenders are not clipped where the measurement comes out tight.
            var textBounds = new Rectangle(content.Left + TextLeft, textTop, textWidth, Math.Max(textHeight, content.Bottom - textTop));
            var color = Enabled ? ForeColor : DarkTheme.IconDisabled;
            TextRenderer.DrawText(g, Text, Font, textBounds, color, TextFlags | TextFormatFlags.Left);
        }
    }

    private void DrawBox(Graphics g, Rectangle box)
    {
        var previousSmoothing = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        var boxF = new RectangleF(box.X + 0.5f, box.Y + 0.5f, box.Width - 1, box.Height - 1);
        var isChecked = CheckState != CheckState.Unchecked;
        Color fill, border;
        if (!Enabled)
        {
            fill = DarkTheme.ButtonDisabled;
            border = DarkTheme.Border;
        }
        else if (isChecked)
        {
            fill = _hover ? DarkTheme.AccentHover : DarkTheme.Accent;
            border = fill;
        }
        else
        {
            fill = _hover ? DarkTheme.SurfaceHover : DarkTheme.SurfaceElevated;
            border = Focused || _hover ? DarkTheme.AccentHover : DarkTheme.Hairline;
        }

        using (var path = DarkTheme.RoundedPath(boxF, BoxRadius))
        {
            using (var brush = new SolidBrush(fill))
                g.FillPath(brush, path);
            using (var pen = new Pen(border))
                g.DrawPath(pen, path);
        }

        // A focused checked box gets an outer ring, since its border already matches the fill.
        if (isChecked && Focused && Enabled && ShowFocusCues)
        {
            using var ring = DarkTheme.RoundedPath(RectangleF.Inflate(boxF, 2, 2), BoxRadius + 2);
            using var pen = new Pen(DarkTheme.ActiveAccentSoft);
            g.DrawPath(pen, ring);
        }

        var mark = Enabled ? Color.White : DarkTheme.IconDisabled;
        using (var pen = new Pen(mark, 2f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
        {
            if (CheckState == CheckState.Checked)
            {
                g.DrawLines(pen, new[]
                {
                    new PointF(box.X + 4f, box.Y + 8.5f),
                    new PointF(box.X + 7f, box.Y + 11.5f),
                    new PointF(box.X + 12f, box.Y + 5f),
                });
            }
            else if (CheckState == CheckState.Indeterminate)
            {
                g.DrawLine(pen, box.X + 4.5f, box.Y + 8f, box.X + 11.5f, box.Y + 8f);
            }
        }

        g.SmoothingMode = previousSmoothing;
    }

    private enum VerticalAlign { Top, Middle, Bottom }

    private VerticalAlign VerticalAlignment() => TextAlign switch
    {
        ContentAlignment.TopLeft or ContentAlignment.TopCenter or ContentAlignment.TopRight => VerticalAlign.Top,
        ContentAlignment.BottomLeft or ContentAlignment.BottomCenter or ContentAlignment.BottomRight => VerticalAlign.Bottom,
        _ => VerticalAlign.Middle,
    };
}
