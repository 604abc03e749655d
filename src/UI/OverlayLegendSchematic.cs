using System.Drawing.Drawing2D;

namespace SELVILOR.App.UI;

/// <summary>
/// A drawing of the overlay bar for the legend: the same groups and icons in the same order, each
/// numbered button marked by a badge in its group's colour. The numbers match the legend list.
/// </summary>
internal sealed class OverlayLegendSchematic : Control
{
    private const int Pad = 8;
    private const int Badge = 20;
    private const int BadgeGap = 8;
    private const int BarHeight = 52;

    private enum SlotKind { Icon, Start, Status, Separator, Grip }

    /// <summary>One element of the bar at 100 %; Number 0 carries no badge.</summary>
    private readonly record struct Slot(SlotKind Kind, int Width, OverlayAiIconKind Icon = default, int Number = 0, bool Active = false);

    private static readonly Slot[] Slots =
    [
        new(SlotKind.Grip, 26),
        new(SlotKind.Icon, 34, OverlayAiIconKind.PrivacyLock, 1),
        new(SlotKind.Icon, 34, OverlayAiIconKind.LangHu, 2, Active: true),
        new(SlotKind.Icon, 34, OverlayAiIconKind.LangEn, 3),
        new(SlotKind.Icon, 64, OverlayAiIconKind.TranslateHuEn, 4),
        new(SlotKind.Separator, 16),
        new(SlotKind.Start, 48, OverlayAiIconKind.MicStart, 5),
        new(SlotKind.Status, 212),
        new(SlotKind.Icon, 34, OverlayAiIconKind.RedoLast, 6),
        new(SlotKind.Icon, 34, OverlayAiIconKind.PinFixed, 7, Active: true),
        new(SlotKind.Separator, 16),
        new(SlotKind.Icon, 34, OverlayAiIconKind.RawTranscript, 8, Active: true),
        new(SlotKind.Icon, 34, OverlayAiIconKind.FriendlyFace, 9),
        new(SlotKind.Icon, 34, OverlayAiIconKind.BusinessBriefcase, 10),
    ];

    private const int SlotGap = 4;

    public OverlayLegendSchematic()
    {
        SetStyle(
            ControlStyles.UserPaint
            | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw,
            true);
        BackColor = DarkTheme.Background;
    }

    /// <summary>Height the drawing needs at the current width (the bar shrinks to fit narrow widths).</summary>
    public int RequiredHeight => Pad + Badge + BadgeGap + (int)Math.Ceiling(BarHeight * BarScale) + Pad;

    private static int BaseWidth => 10 + Slots.Sum(s => s.Width) + SlotGap * (Slots.Length - 1) + 10;

    private float BarScale => Math.Max(0.5f, Math.Min(1.2f, (Width - 2f * Pad) / BaseWidth));

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(BackColor);

        float s = BarScale;
        float barWidth = BaseWidth * s;
        float barHeight = BarHeight * s;
        float left = (Width - barWidth) / 2f;
        float top = Pad + Badge + BadgeGap;
        var bar = new RectangleF(left, top, barWidth, barHeight);

        using (var path = DarkTheme.RoundedPath(bar, 14 * s))
        using (var fill = new SolidBrush(DarkTheme.Surface))
        using (var border = new Pen(DarkTheme.Border, 1f))
        {
            g.FillPath(fill, path);
            g.DrawPath(border, path);
        }

        float x = left + 10 * s;
        foreach (var slot in Slots)
        {
            var box = new RectangleF(x, top + (barHeight - slot.Width * s) / 2f, slot.Width * s, slot.Width * s);
            if (slot.Kind is SlotKind.Icon)
                box = new RectangleF(x, top + (barHeight - 34 * s) / 2f, slot.Width * s, 34 * s);
            DrawSlot(g, slot, box, top, barHeight, s);
            if (slot.Number > 0)
                DrawBadge(g, slot.Number, ColorFor(slot.Number), box.X + box.Width / 2f, box.Top);
            x += (slot.Width + SlotGap) * s;
        }
    }

    private static void DrawSlot(Graphics g, Slot slot, RectangleF box, float barTop, float barHeight, float s)
    {
        switch (slot.Kind)
        {
            case SlotKind.Grip:
                using (var dot = new SolidBrush(DarkTheme.Hairline))
                {
                    float size = Math.Max(2f, 3 * s);
                    float y0 = barTop + barHeight / 2f - size * 3;
                    for (int row = 0; row < 3; row++)
                    for (int col = 0; col < 2; col++)
                        g.FillEllipse(dot, box.X + col * size * 2, y0 + row * size * 2 + size / 2, size, size);
                }
                break;

            case SlotKind.Separator:
                using (var pen = new Pen(DarkTheme.Border, 1f))
                {
                    float mid = box.X + box.Width / 2f;
                    g.DrawLine(pen, mid, barTop + barHeight / 4f, mid, barTop + barHeight * 3f / 4f);
                }
                break;

            case SlotKind.Status:
                using (var line = new SolidBrush(DarkTheme.Hairline))
                using (var faint = new SolidBrush(DarkTheme.Border))
                {
                    float h = Math.Max(3f, 6 * s);
                    using var first = DarkTheme.RoundedPath(new RectangleF(box.X, barTop + barHeight * 0.3f, box.Width * 0.7f, h), h / 2f);
                    using var second = DarkTheme.RoundedPath(new RectangleF(box.X, barTop + barHeight * 0.58f, box.Width * 0.5f, h), h / 2f);
                    g.FillPath(line, first);
                    g.FillPath(faint, second);
                }
                break;

            case SlotKind.Start:
                {
                    float d = box.Width * 0.74f;
                    var circle = new RectangleF(box.X + (box.Width - d) / 2f, box.Y + (box.Height - d) / 2f, d, d);
                    using var brush = new SolidBrush(DarkTheme.ActiveAccent);
                    g.FillEllipse(brush, circle);
                    OverlayAiIconButton.DrawIcon(g, slot.Icon, circle, Color.White);
                    break;
                }

            default:
                if (slot.Active)
                {
                    using var path = DarkTheme.RoundedPath(RectangleF.Inflate(box, -1, -1), Math.Max(4f, box.Height / 4f));
                    using var fill = new SolidBrush(DarkTheme.Blend(DarkTheme.ActiveAccent, DarkTheme.Surface, 0.38));
                    using var pen = new Pen(DarkTheme.ActiveAccent, 1f);
                    g.FillPath(fill, path);
                    g.DrawPath(pen, path);
                }
                OverlayAiIconButton.DrawIcon(g, slot.Icon, box, slot.Active ? DarkTheme.IconActive : DarkTheme.IconIdle);
                break;
        }
    }

    /// <summary>The legend list's colours: 1-4 mode, 5-6 start and redo, 7 pin, 8-10 tone.</summary>
    private static Color ColorFor(int number) => number switch
    {
        <= 4 => OverlayLegendPalette.Mode,
        <= 6 => OverlayLegendPalette.Start,
        7 => OverlayLegendPalette.Pin,
        _ => OverlayLegendPalette.Tone,
    };

    /// <summary>A numbered disc above the element with a short leader down to it.</summary>
    private static void DrawBadge(Graphics g, int number, Color color, float centreX, float elementTop)
    {
        float badgeTop = Pad;
        using (var pen = new Pen(color, 1.5f))
            g.DrawLine(pen, centreX, badgeTop + Badge, centreX, elementTop - 2);

        var disc = new RectangleF(centreX - Badge / 2f, badgeTop, Badge, Badge);
        using (var brush = new SolidBrush(color))
            g.FillEllipse(brush, disc);

        using var font = new Font(DarkTheme.HeaderFont.FontFamily, Badge * 0.5f, FontStyle.Bold, GraphicsUnit.Pixel);
        using var text = new SolidBrush(DarkTheme.Background);
        using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        g.DrawString(number.ToString(), font, text, disc, format);
    }
}
