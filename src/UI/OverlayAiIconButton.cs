using System.Drawing.Drawing2D;

namespace SELVILOR.App.UI;

/// <summary>
/// Owner-drawn square icon button of the overlay toolbar; the tray tips show the same buttons so
/// the user recognises them. It never takes focus, so clicking it leaves the target window active.
/// </summary>
internal sealed class OverlayAiIconButton : Control
{
    private OverlayAiIconKind _kind;
    private bool _active;
    private bool _muted;
    private bool _hover;
    private bool _pressed;
    private Size? _fixedSize;

    public OverlayAiIconButton()
    {
        SetStyle(
            ControlStyles.UserPaint
            | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw
            | ControlStyles.SupportsTransparentBackColor,
            true);
        SetStyle(ControlStyles.Selectable, false);
        BackColor = Color.Transparent;
        Cursor = Cursors.Hand;
    }

    protected override Size DefaultSize => new(34, 34);

    public OverlayAiIconKind Kind
    {
        get => _kind;
        set { _kind = value; Invalidate(); }
    }

    /// <summary>The chosen option of its group (mode, tone, privacy on, pin on) is drawn filled.</summary>
    public bool Active
    {
        get => _active;
        set { if (_active == value) return; _active = value; Invalidate(); }
    }

    /// <summary>
    /// Drawn as unavailable while it stays clickable, so its tooltip can still say why (a
    /// disabled control shows no tooltip).
    /// </summary>
    public bool Muted
    {
        get => _muted;
        set { if (_muted == value) return; _muted = value; Invalidate(); }
    }

    /// <summary>A size other than the square default, for the wide "HU → EN" button.</summary>
    public Size? FixedSize
    {
        get => _fixedSize;
        set
        {
            _fixedSize = value;
            if (value is { } size)
                Size = size;
        }
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        _hover = true;
        Invalidate();
        base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        _hover = false;
        _pressed = false;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left)
        {
            _pressed = true;
            Invalidate();
        }
        base.OnMouseDown(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        _pressed = false;
        Invalidate();
        base.OnMouseUp(e);
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        Invalidate();
        base.OnEnabledChanged(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var box = new Rectangle(1, 1, Width - 3, Height - 3);
        int radius = Math.Max(4, Math.Min(Width, Height) / 4);
        bool live = Enabled && !_muted;

        Color? fill = null;
        if (_active)
            fill = live ? DarkTheme.Blend(DarkTheme.ActiveAccent, DarkTheme.Surface, 0.38) : DarkTheme.ButtonDisabled;
        if (live && _pressed)
            fill = DarkTheme.ButtonPressed;
        else if (live && _hover && !_active)
            fill = DarkTheme.SurfaceHover;

        if (fill is { } f)
        {
            using var path = DarkTheme.RoundedRect(box, radius);
            using var brush = new SolidBrush(f);
            g.FillPath(brush, path);
            if (_active && live)
            {
                using var pen = new Pen(DarkTheme.ActiveAccent, 1f);
                g.DrawPath(pen, path);
            }
        }

        var color = !live ? DarkTheme.IconDisabled
            : _active || _hover ? DarkTheme.IconActive
            : DarkTheme.IconIdle;
        DrawIcon(g, _kind, box, color);
    }

    /// <summary>Draws one icon centred in bounds; the overlay's start button and the legend use it too.</summary>
    internal static void DrawIcon(Graphics g, OverlayAiIconKind kind, RectangleF bounds, Color color)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        float side = Math.Min(bounds.Width, bounds.Height) * 0.56f;
        var r = new RectangleF(
            bounds.X + (bounds.Width - side) / 2f,
            bounds.Y + (bounds.Height - side) / 2f,
            side,
            side);
        float stroke = Math.Max(1.4f, side * 0.1f);
        using var pen = new Pen(color, stroke)
        {
            StartCap = LineCap.Round,
            EndCap = LineCap.Round,
            LineJoin = LineJoin.Round,
        };
        using var brush = new SolidBrush(color);

        PointF P(float x, float y) => new(r.X + r.Width * x, r.Y + r.Height * y);
        RectangleF R(float x, float y, float w, float h) => new(r.X + r.Width * x, r.Y + r.Height * y, r.Width * w, r.Height * h);

        switch (kind)
        {
            case OverlayAiIconKind.FriendlyFace:
                g.DrawEllipse(pen, r);
                float eye = stroke * 0.75f;
                foreach (var c in new[] { P(0.34f, 0.38f), P(0.66f, 0.38f) })
                    g.FillEllipse(brush, c.X - eye, c.Y - eye, eye * 2, eye * 2);
                g.DrawArc(pen, R(0.27f, 0.28f, 0.46f, 0.44f), 25, 130);
                break;

            case OverlayAiIconKind.BusinessBriefcase:
                using (var body = DarkTheme.RoundedPath(R(0.0f, 0.28f, 1f, 0.66f), side * 0.12f))
                    g.DrawPath(pen, body);
                g.DrawLines(pen, new[] { P(0.33f, 0.28f), P(0.33f, 0.08f), P(0.67f, 0.08f), P(0.67f, 0.28f) });
                g.DrawLine(pen, P(0.0f, 0.56f), P(1f, 0.56f));
                break;

            case OverlayAiIconKind.RawTranscript:
                {
                    // A pencil lying on the diagonal, tip at the lower left.
                    var state = g.Save();
                    g.TranslateTransform(r.X + r.Width / 2f, r.Y + r.Height / 2f);
                    g.RotateTransform(-45f);
                    float len = side * 1.15f, thick = side * 0.3f;
                    g.DrawRectangle(pen, -len * 0.22f, -thick / 2f, len * 0.72f, thick);
                    g.FillPolygon(brush, new[]
                    {
                        new PointF(-len * 0.22f, -thick / 2f),
                        new PointF(-len * 0.5f, 0f),
                        new PointF(-len * 0.22f, thick / 2f),
                    });
                    g.Restore(state);
                    break;
                }

            case OverlayAiIconKind.LangHu:
                DrawCaption(g, "HU", bounds, color, 0.36f);
                break;

            case OverlayAiIconKind.LangEn:
                DrawCaption(g, "EN", bounds, color, 0.36f);
                break;

            case OverlayAiIconKind.TranslateHuEn:
                DrawCaption(g, "HU → EN", bounds, color, 0.34f);
                break;

            case OverlayAiIconKind.TranslateArrows:
                DrawArrow(g, pen, brush, P(0.05f, 0.32f), P(0.95f, 0.32f), stroke * 2.2f);
                DrawArrow(g, pen, brush, P(0.95f, 0.68f), P(0.05f, 0.68f), stroke * 2.2f);
                break;

            case OverlayAiIconKind.PrivacyLock:
                g.DrawArc(pen, R(0.24f, 0.02f, 0.52f, 0.56f), 180, 180);
                g.DrawLine(pen, P(0.24f, 0.3f), P(0.24f, 0.46f));
                g.DrawLine(pen, P(0.76f, 0.3f), P(0.76f, 0.46f));
                using (var body = DarkTheme.RoundedPath(R(0.1f, 0.44f, 0.8f, 0.56f), side * 0.1f))
                    g.FillPath(brush, body);
                break;

            case OverlayAiIconKind.MicStart:
                using (var capsule = DarkTheme.RoundedPath(R(0.33f, 0f, 0.34f, 0.6f), side * 0.17f))
                    g.FillPath(brush, capsule);
                g.DrawArc(pen, R(0.16f, 0.18f, 0.68f, 0.58f), 0, 180);
                g.DrawLine(pen, P(0.5f, 0.76f), P(0.5f, 0.95f));
                g.DrawLine(pen, P(0.3f, 0.97f), P(0.7f, 0.97f));
                break;

            case OverlayAiIconKind.StopSquare:
                using (var square = DarkTheme.RoundedPath(R(0.12f, 0.12f, 0.76f, 0.76f), side * 0.12f))
                    g.FillPath(brush, square);
                break;

            case OverlayAiIconKind.PinFixed:
                g.DrawLine(pen, P(0.32f, 0.05f), P(0.68f, 0.05f));
                g.FillPolygon(brush, new[] { P(0.38f, 0.08f), P(0.62f, 0.08f), P(0.72f, 0.52f), P(0.28f, 0.52f) });
                g.DrawLine(pen, P(0.14f, 0.54f), P(0.86f, 0.54f));
                g.DrawLine(pen, P(0.5f, 0.56f), P(0.5f, 1f));
                break;

            case OverlayAiIconKind.CloseX:
                g.DrawLine(pen, P(0.18f, 0.18f), P(0.82f, 0.82f));
                g.DrawLine(pen, P(0.82f, 0.18f), P(0.18f, 0.82f));
                break;

            case OverlayAiIconKind.RedoLast:
                {
                    // ↺: an open circle run anticlockwise, ending at the upper left with its head.
                    var ring = R(0.06f, 0.06f, 0.88f, 0.88f);
                    g.DrawArc(pen, ring, 160, -290);
                    double end = (160 - 290) * Math.PI / 180.0;
                    float rad = ring.Width / 2f;
                    var centre = new PointF(ring.X + rad, ring.Y + rad);
                    var at = new PointF(centre.X + rad * (float)Math.Cos(end), centre.Y + rad * (float)Math.Sin(end));
                    // Moving anticlockwise on screen the direction is (sin, -cos) of the angle.
                    var dir = new PointF((float)Math.Sin(end), -(float)Math.Cos(end));
                    DrawHead(g, brush, at, dir, stroke * 2.4f);
                    break;
                }
        }
    }

    private static void DrawCaption(Graphics g, string text, RectangleF bounds, Color color, float heightShare)
    {
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        using var font = new Font(DarkTheme.HeaderFont.FontFamily, Math.Max(6f, bounds.Height * heightShare), FontStyle.Bold, GraphicsUnit.Pixel);
        using var brush = new SolidBrush(color);
        using var format = new StringFormat
        {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Center,
            FormatFlags = StringFormatFlags.NoWrap,
        };
        g.DrawString(text, font, brush, bounds, format);
    }

    private static void DrawArrow(Graphics g, Pen pen, Brush brush, PointF from, PointF to, float head)
    {
        float dx = to.X - from.X, dy = to.Y - from.Y;
        float len = (float)Math.Sqrt(dx * dx + dy * dy);
        var dir = new PointF(dx / len, dy / len);
        g.DrawLine(pen, from, new PointF(to.X - dir.X * head * 0.6f, to.Y - dir.Y * head * 0.6f));
        DrawHead(g, brush, new PointF(to.X - dir.X * head, to.Y - dir.Y * head), dir, head);
    }

    /// <summary>A filled triangle whose base is centred on at and whose tip lies head along dir.</summary>
    private static void DrawHead(Graphics g, Brush brush, PointF at, PointF dir, float head)
    {
        var normal = new PointF(-dir.Y, dir.X);
        float half = head * 0.7f;
        g.FillPolygon(brush, new[]
        {
            new PointF(at.X + dir.X * head, at.Y + dir.Y * head),
            new PointF(at.X + normal.X * half, at.Y + normal.Y * half),
            new PointF(at.X - normal.X * half, at.Y - normal.Y * half),
        });
    }
}
