/*
 * Holds the app's dark palette, fonts, spacing constants and the routines that apply them to
 * WinForms controls. ApplyTo sets a form's own colors and font, then ApplyRecursive walks the
 * control tree depth first and ApplyControl picks a style by control type. Buttons and combo boxes
 * get event handlers (EnabledChanged, DrawItem) that keep their colors right after later state
 * changes, and each is removed before it is added again so repeated styling does not stack copies.
 * Blend, RoundedRect, RoundedPath and CapsuleInset are stateless geometry and color helpers for
 * custom painting.
 */
using System.Drawing.Drawing2D;

namespace SELVILOR.App.UI
{
    /// <summary>
    /// Central dark theme shared by every WinForms window so the UI stays
    /// visually consistent. Colors favor contrast and readability on Windows.
    /// </summary>
    internal static class DarkTheme
    {
        // ── Palette (iOS-style contrast) ─────────────────────────────────
        public static readonly Color Background      = Color.FromArgb(26, 26, 32);   // window backdrop
        public static readonly Color Surface         = Color.FromArgb(32, 32, 39);   // panels / cards
        public static readonly Color SurfaceElevated = Color.FromArgb(42, 42, 51);   // inputs, rows
        public static readonly Color SurfaceHover    = Color.FromArgb(54, 54, 65);   // hover tint
        // Settings-style dashboard tints (slightly lighter than window chrome)
        public static readonly Color SurfaceTop      = Color.FromArgb(38, 38, 46);
        public static readonly Color SurfaceBottom   = Color.FromArgb(21, 21, 26);
        public static readonly Color SurfaceMid      = Color.FromArgb(30, 30, 37);
        public static readonly Color Recessed        = Color.FromArgb(17, 17, 22);   // stats strip / wells
        public static readonly Color Border          = Color.FromArgb(58, 58, 68);
        public static readonly Color Hairline        = Color.FromArgb(70, 70, 84);   // stronger strokes on tinted surfaces
        /// <summary>
        /// Only palette entry with partial alpha: white at 30 of 255, so it tints whatever is
        /// painted beneath it instead of replacing it.
        /// </summary>
        public static readonly Color TopHighlight    = Color.FromArgb(30, 255, 255, 255);

        /// <summary>
        /// Accent trio for primary buttons; StyleButton uses AccentHover and AccentPressed as the
        /// flat mouse-over and mouse-down colors.
        /// </summary>
        public static readonly Color Accent          = Color.FromArgb(70, 140, 255);
        public static readonly Color AccentHover     = Color.FromArgb(96, 160, 255);
        public static readonly Color AccentPressed   = Color.FromArgb(52, 116, 224);
        /// <summary>Selection wash that reads as blue, not gold, on dark chrome.</summary>
        public static readonly Color Selection       = Color.FromArgb(48, 62, 96);

        public static readonly Color TextPrimary     = Color.FromArgb(242, 242, 248);
        public static readonly Color TextMuted       = Color.FromArgb(168, 168, 180);

        /// <summary>
        /// Secondary button states; ButtonDisabled is also the disabled back color for Primary and
        /// Danger buttons.
        /// </summary>
        public static readonly Color ButtonIdle      = Color.FromArgb(48, 48, 58);
        public static readonly Color ButtonHover     = Color.FromArgb(64, 64, 77);
        public static readonly Color ButtonPressed   = Color.FromArgb(40, 40, 49);
        public static readonly Color ButtonDisabled  = Color.FromArgb(34, 34, 41);

        public static readonly Color IconIdle        = Color.FromArgb(182, 182, 194);
        public static readonly Color IconActive      = Color.FromArgb(255, 255, 255);
        public static readonly Color IconDisabled    = Color.FromArgb(96, 96, 106);

        /// <summary>
        /// Semantic colors; Danger, Warning and Success are also in IsThemeTextColor, so labels
        /// already set to them survive ApplyControl.
        /// </summary>
        public static readonly Color Danger          = Color.FromArgb(235, 70, 70);
        public static readonly Color Warning         = Color.FromArgb(240, 172, 56);
        public static readonly Color Success         = Color.FromArgb(80, 190, 120);

        public static readonly Color Recording      = Color.FromArgb(255, 82, 82);
        public static readonly Color RecordingSoft  = Color.FromArgb(255, 118, 118);
        public static readonly Color Processing     = Color.FromArgb(158, 108, 255);
        public static readonly Color ProcessingSoft = Color.FromArgb(196, 164, 255);
        public static readonly Color ActiveAccent   = Color.FromArgb(90, 154, 255);
        public static readonly Color ActiveAccentSoft = Color.FromArgb(150, 195, 255);
        public static readonly Color ProgressTrack  = Color.FromArgb(52, 52, 62);

        // ── Typography ───────────────────────────────────────────────────
        public static readonly Font UiFont     = new Font("Segoe UI", 9.5f);
        /// <summary>
        /// Fonts are created once with the class and shared by every control that is assigned them.
        /// </summary>
        public static readonly Font HeaderFont = new Font("Segoe UI Semibold", 10.0f, FontStyle.Bold);
        public static readonly Font TitleFont  = new Font("Segoe UI Semibold", 10.5f, FontStyle.Bold);
        public static readonly Font HelpFont   = new Font("Segoe UI", 10f);

        /// <summary>
        /// Chooses the color set StyleButton applies; Secondary is the default both there and for
        /// plain buttons met by ApplyControl.
        /// </summary>
        public enum ButtonKind { Secondary, Primary, Danger }

        // ── 4px spacing system ─────────────────────────────────
        public const int SpaceXs = 4;
        public const int SpaceSm = 8;
        public const int SpaceMd = 12;
        public const int SpaceLg = 16;
        public const int SpaceXl = 20;
        public const int CornerRadius = 12;
        public const int TitleBarHeight = 42;
        public const int AccentStripWidth = 3;
        public const int ButtonMinHeight = 30;

        /// <summary>
        /// Sets the form's own colors and font before its children, then themes every descendant
        /// control.
        /// </summary>
        public static void ApplyTo(Form form)
        {
            form.BackColor = Background;
            form.ForeColor = TextPrimary;
            form.Font = UiFont;
            ApplyRecursive(form.Controls);
        }

        /// <summary>
        /// Depth first: each control is styled before its children, and children are reached only
        /// through HasChildren.
        /// </summary>
        public static void ApplyRecursive(Control.ControlCollection controls)
        {
            foreach (Control c in controls)
            {
                ApplyControl(c);
                if (c.HasChildren) ApplyRecursive(c.Controls);
            }
        }

        private static void ApplyControl(Control c)
        {
            // Custom-painted controls manage their own colors.
            if (c is DarkTitleBar) return;

            // Never clobber intended semantic colors (status dot, link accents…).
            switch (c)
            {
                // LinkLabel derives from Label, so this case has to stay above the Label case or
                // links would be styled as plain labels.
                case LinkLabel link:
                    link.ForeColor = TextPrimary;
                    link.LinkColor = AccentHover;
                    link.ActiveLinkColor = Accent;
                    link.VisitedLinkColor = AccentHover;
                    link.BackColor = Color.Transparent;
                    break;

                case Label lbl:
                    // A label whose color already matches a palette text color keeps it; any other
                    // color, including the default, becomes TextPrimary.
                    if (!IsThemeTextColor(lbl.ForeColor)) lbl.ForeColor = TextPrimary;
                    lbl.BackColor = Color.Transparent;
                    break;

                // Buttons already Flat are skipped, because StyleButton sets Flat; this keeps a
                // button styled earlier as Primary or Danger from being reset to Secondary.
                case Button btn:
                    if (btn.FlatStyle != FlatStyle.Flat)
                        StyleButton(btn, ButtonKind.Secondary);
                    break;

                case TextBox tb:
                    tb.BackColor = SurfaceElevated;
                    tb.ForeColor = TextPrimary;
                    tb.BorderStyle = BorderStyle.FixedSingle;
                    break;

                case ComboBox cb:
                    StyleComboBox(cb);
                    break;

                // DarkCheckBox is matched before the CheckBox case so it is left untouched.
                case DarkCheckBox:
                    break;

                case CheckBox chk:
                    chk.ForeColor = TextPrimary;
                    chk.BackColor = Background;
                    break;

                case TrackBar:
                    c.BackColor = Surface;
                    break;

                default:
                    // Panels and user controls placed directly on a form get the window
                    // background; nested ones go transparent to show their parent's painting.
                    // BrandingBadge and DarkSurfacePanel keep their own colors.
                    if (c is Panel or UserControl &&
                        c is not BrandingBadge &&
                        c is not DarkSurfacePanel)
                        c.BackColor = c.Parent is Form ? Background : Color.Transparent;
                    break;
            }
        }

        /// <summary>True when the control already has one of our palette colors
        /// (status dot, link, semantic label) and must not be overwritten.</summary>
        private static bool IsThemeTextColor(Color color) =>
            color.ToArgb() == TextPrimary.ToArgb() ||
            color.ToArgb() == TextMuted.ToArgb() ||
            color.ToArgb() == Accent.ToArgb() ||
            color.ToArgb() == AccentHover.ToArgb() ||
            color.ToArgb() == Danger.ToArgb() ||
            color.ToArgb() == Warning.ToArgb() ||
            color.ToArgb() == Success.ToArgb() ||
            color.ToArgb() == IconDisabled.ToArgb();

        /// <summary>
        /// Always switches to Flat style so the FlatAppearance colors take effect, then sets the
        /// kind's colors from the current Enabled state and attaches that kind's EnabledChanged
        /// handler to keep them in step later.
        /// </summary>
        public static void StyleButton(Button btn, ButtonKind kind = ButtonKind.Secondary)
        {
            btn.FlatStyle = FlatStyle.Flat;
            btn.UseVisualStyleBackColor = false;
            btn.Font = UiFont;
            btn.Cursor = Cursors.Hand;

            switch (kind)
            {
                case ButtonKind.Primary:
                    btn.FlatAppearance.BorderSize = 0;
                    btn.BackColor = btn.Enabled ? Accent : ButtonDisabled;
                    btn.ForeColor = btn.Enabled ? Color.White : IconDisabled;
                    btn.FlatAppearance.MouseOverBackColor = AccentHover;
                    btn.FlatAppearance.MouseDownBackColor = AccentPressed;
                    // Removing before adding means calling StyleButton again with the same kind
                    // leaves one copy of this handler, not two.
                    btn.EnabledChanged -= OnPrimaryButtonEnabledChanged;
                    btn.EnabledChanged += OnPrimaryButtonEnabledChanged;
                    break;
                case ButtonKind.Danger:
                    btn.FlatAppearance.BorderSize = 0;
                    btn.BackColor = btn.Enabled ? Danger : ButtonDisabled;
                    btn.ForeColor = btn.Enabled ? Color.White : IconDisabled;
                    // Danger hover and pressed shades are written inline because the palette has
                    // no named entries for them.
                    btn.FlatAppearance.MouseOverBackColor = Color.FromArgb(245, 96, 96);
                    btn.FlatAppearance.MouseDownBackColor = Color.FromArgb(210, 56, 56);
                    btn.EnabledChanged -= OnDangerButtonEnabledChanged;
                    btn.EnabledChanged += OnDangerButtonEnabledChanged;
                    break;
                default:
                    btn.FlatAppearance.BorderSize = 1;
                    btn.FlatAppearance.BorderColor = Border;
                    btn.BackColor = btn.Enabled ? ButtonIdle : ButtonDisabled;
                    btn.ForeColor = btn.Enabled ? TextPrimary : IconDisabled;
                    btn.FlatAppearance.MouseOverBackColor = ButtonHover;
                    btn.FlatAppearance.MouseDownBackColor = ButtonPressed;
                    btn.EnabledChanged -= OnSecondaryButtonEnabledChanged;
                    btn.EnabledChanged += OnSecondaryButtonEnabledChanged;
                    break;
            }
        }

        /// <summary>
        /// Repeats the Secondary colors from StyleButton for the new Enabled value; the three
        /// handlers differ only in their enabled colors.
        /// </summary>
        private static void OnSecondaryButtonEnabledChanged(object? sender, EventArgs e)
        {
            if (sender is not Button btn) return;
            btn.BackColor = btn.Enabled ? ButtonIdle : ButtonDisabled;
            btn.ForeColor = btn.Enabled ? TextPrimary : IconDisabled;
        }

        private static void OnPrimaryButtonEnabledChanged(object? sender, EventArgs e)
        {
            if (sender is not Button btn) return;
            btn.BackColor = btn.Enabled ? Accent : ButtonDisabled;
            btn.ForeColor = btn.Enabled ? Color.White : IconDisabled;
        }

        private static void OnDangerButtonEnabledChanged(object? sender, EventArgs e)
        {
            if (sender is not Button btn) return;
            btn.BackColor = btn.Enabled ? Danger : ButtonDisabled;
            btn.ForeColor = btn.Enabled ? Color.White : IconDisabled;
        }

        /// <summary>
        /// Owner drawing is needed so OnComboDrawItem can paint the dropdown items; the DrawItem
        /// handler is removed first so restyling does not attach it twice.
        /// </summary>
        public static void StyleComboBox(ComboBox cb)
        {
            cb.FlatStyle = FlatStyle.Flat;
            cb.BackColor = SurfaceElevated;
            cb.ForeColor = TextPrimary;
            if (cb.DrawMode != DrawMode.OwnerDrawFixed)
                cb.DrawMode = DrawMode.OwnerDrawFixed;
            cb.DrawItem -= OnComboDrawItem;
            cb.DrawItem += OnComboDrawItem;
        }

        /// <summary>
        /// Paints every item row: the Selection wash when selected, else SurfaceElevated, then the
        /// item text in TextPrimary with the combo's font.
        /// </summary>
        private static void OnComboDrawItem(object? sender, DrawItemEventArgs e)
        {
            if (sender is not ComboBox combo) return;
            bool selected = (e.State & DrawItemState.Selected) != 0;
            var back = selected ? Selection : SurfaceElevated;
            using (var brush = new SolidBrush(back))
            {
                e.Graphics.FillRectangle(brush, e.Bounds);
            }
            // Index can be -1 when there is no item to draw, so only the background is filled in
            // that case.
            if (e.Index >= 0 && e.Index < combo.Items.Count)
            {
                var text = combo.GetItemText(combo.Items[e.Index]);
                // EndEllipsis cuts long item text with an ellipsis instead of wrapping it past the
                // row bounds.
                TextRenderer.DrawText(e.Graphics, text, combo.Font, e.Bounds, TextPrimary,
                    TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            }
        }

        public static void StyleMutedLabel(Label lbl)
        {
            lbl.ForeColor = TextMuted;
            lbl.BackColor = Color.Transparent;
        }

        public static void StyleHeaderLabel(Label lbl)
        {
            lbl.Font = HeaderFont;
            lbl.ForeColor = TextPrimary;
            lbl.BackColor = Color.Transparent;
        }

        // ── Shared paint/color helpers (dedup across dialogs + controls) ──
        public static Color Blend(Color front, Color back, double amount)
        {
            // Amount is clamped to 0..1: 0 returns back, 1 returns front. Example: front
            // (255,0,0), back (0,0,0), amount 0.5 gives red 127.5, rounded to 128. The result is
            // always opaque, since the alpha of both inputs is dropped.
            double a = Math.Clamp(amount, 0, 1);
            return Color.FromArgb(
                (int)Math.Round(front.R * a + back.R * (1 - a)),
                (int)Math.Round(front.G * a + back.G * (1 - a)),
                (int)Math.Round(front.B * a + back.B * (1 - a)));
        }

        public static GraphicsPath RoundedRect(Rectangle bounds, int radius)
        {
            var path = new GraphicsPath();
            // The diameter is capped at the rectangle's width and height, so a small rectangle
            // becomes a capsule or circle rather than a path whose arcs overlap, and is then at
            // least 1, so an empty rectangle still gives arcs that can be added.
            int d = Math.Max(1, radius * 2);
            if (d > bounds.Width) d = bounds.Width;
            if (d > bounds.Height) d = bounds.Height;
            if (d < 1) d = 1;
            // Arcs go clockwise from the top-left corner (180°), then top-right (270°),
            // bottom-right (0°) and bottom-left (90°); CloseFigure adds the straight edges between
            // them. Example: bounds 40×20, radius 12 gives d = 24, capped to 20 by the height, so
            // the two ends become half circles.
            var arc = new Rectangle(bounds.Location, new Size(d, d));
            path.AddArc(arc, 180, 90);
            arc.X = bounds.Right - d;
            path.AddArc(arc, 270, 90);
            arc.Y = bounds.Bottom - d;
            path.AddArc(arc, 0, 90);
            arc.X = bounds.Left;
            path.AddArc(arc, 90, 90);
            path.CloseFigure();
            return path;
        }

        /// <summary>Rounded rectangle path with float precision.</summary>
        public static GraphicsPath RoundedPath(RectangleF bounds, float radius)
        {
            var path = new GraphicsPath();
            // Same corner order as RoundedRect in floats. Example: bounds 10×6, radius 4 gives d =
            // 8, capped to 6; zero-sized bounds still give d = 1.
            float d = Math.Max(1, radius * 2);
            d = Math.Max(1, Math.Min(d, Math.Min(bounds.Width, bounds.Height)));
            var arc = new RectangleF(bounds.X, bounds.Y, d, d);
            path.AddArc(arc, 180, 90);
            arc.X = bounds.Right - d;
            path.AddArc(arc, 270, 90);
            arc.Y = bounds.Bottom - d;
            path.AddArc(arc, 0, 90);
            arc.X = bounds.X;
            path.AddArc(arc, 90, 90);
            path.CloseFigure();
            return path;
        }

        /// <summary>Inset so text/content clears a capsule height's ends.</summary>
        public static int CapsuleInset(int capsuleHeight, int distanceFromEdge)
        {
            // Finds how far in from a capsule's end the rounded edge sits at a given distance from
            // its top or bottom. Example: height 30, distance 5 gives r = 15, dy = 10, dx = √125 ≈
            // 11.18, so the result is ⌈3.82⌉ = 4. Distance 0 gives r (15), and distance r gives 0.
            float r = capsuleHeight / 2f;
            // The upper clamp is r truncated to an int, so with an odd height such as 31 the
            // distance is held to at most 15.
            int distance = Math.Clamp(distanceFromEdge, 0, (int)r);
            float dy = r - distance;
            float dx = (float)Math.Sqrt(Math.Max(0, r * r - dy * dy));
            return (int)Math.Ceiling(r - dx);
        }
    }
}
