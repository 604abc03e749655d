/*
 * Gives WinForms context menus a dark look. Apply sets colours and a custom renderer on the root
 * strip and styles its current rows. It also hooks ItemAdded, so rows added later get the same
 * padding, and their submenus are themed the same way down the whole tree. Each dropdown gets its
 * own renderer and an Opened handler that clips its window to a rounded region sized at open time.
 * The renderer draws surfaces, rounded borders, highlight chips, separators, text, arrows and
 * check marks from DarkTheme colours. The colour table covers what the base professional renderer
 * still paints itself.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SELVILOR.App.UI
{
    /// <summary>
    /// Applies the dark UI theme to context-menu strips via a custom renderer, colour table, and
    /// item styling.
    /// </summary>
    internal static class DarkMenu
    {
        /// <summary>
        /// Left 4, top 8, right 12, bottom 8. The top value also places text and the check mark,
        /// since both renderer methods read Padding.Top.
        /// </summary>
        static readonly Padding ItemPadding = new Padding(4, 8, 12, 8);
        /// <summary>
        /// Shared by the region clip, the background fill and the border path, so all three curves
        /// line up.
        /// </summary>
        internal const int CornerRadius = 8;

        /// <summary>Installs the dark renderer, colour table, and item styling on a menu strip.</summary>
        public static void Apply(ContextMenuStrip menu)
        {
            menu.Renderer = new DarkMenuRenderer();
            menu.BackColor = DarkTheme.Surface;
            menu.ForeColor = DarkTheme.TextPrimary;
            menu.Font = DarkTheme.UiFont;
            menu.ShowImageMargin = true;

            // Existing rows are styled now. The ItemAdded hook below catches rows added after
            // Apply.
            StyleItems(menu.Items);
            menu.ItemAdded += (_, e) => { StyleItem(e.Item); };
            // The region is rebuilt on each open because the strip's final size is only known once
            // it is shown.
            menu.Opened += (_, _) => { ApplyRoundedRegion(menu); };
        }

        static void StyleItems(ToolStripItemCollection items)
        {
            foreach (ToolStripItem item in items) StyleItem(item);
        }

        static void StyleItem(ToolStripItem item)
        {
            // Separators only get 4px above and below. Other non-menu-item rows are left as they
            // are.
            if (item is ToolStripSeparator sep) { sep.Margin = new Padding(0, 4, 0, 4); return; }
            if (item is not ToolStripMenuItem menuItem) return;

            menuItem.Padding = ItemPadding;
            // Every row's dropdown is themed here, so a submenu filled later or on first open is
            // dark too.
            ApplyToDropDown(menuItem.DropDown);
        }

        /// <summary>Applies the compact theme to submenus, including rows loaded after first open.</summary>
        static void ApplyToDropDown(ToolStripDropDown dropDown)
        {
            // StyleItems below recurses through StyleItem into nested dropdowns, so every level
            // gets its own renderer and handlers.
            dropDown.Renderer = new DarkMenuRenderer();
            dropDown.BackColor = DarkTheme.Surface;
            dropDown.ForeColor = DarkTheme.TextPrimary;
            dropDown.Font = DarkTheme.UiFont;
            // Only ToolStripDropDownMenu has an image margin. Keeping it shown leaves the column
            // where OnRenderItemCheck draws the tick.
            if (dropDown is ToolStripDropDownMenu popup) popup.ShowImageMargin = true;

            StyleItems(dropDown.Items);
            dropDown.ItemAdded += (_, e) => { StyleItem(e.Item); };
            dropDown.Opened += (_, _) => { ApplyRoundedRegion(dropDown); };
        }

        /// <summary>Clips dropdowns to rounded corners.</summary>
        static void ApplyRoundedRegion(ToolStripDropDown menu)
        {
            // A strip that has not been laid out has no size, so it keeps whatever region it had.
            if (menu.Width <= 0 || menu.Height <= 0) return;
            using var path = DarkTheme.RoundedRect(new Rectangle(0, 0, menu.Width, menu.Height), CornerRadius);
            menu.Region = new Region(path);
        }
    }

    sealed class DarkMenuRenderer : ToolStripProfessionalRenderer
    {
        const int ChipInsetX = 3;
        const int ChipInsetY = 1;
        const int ChipRadius = 6;

        /// <summary>
        /// Base rounded edges are turned off because OnRenderToolStripBorder draws its own rounded
        /// border for dropdowns.
        /// </summary>
        public DarkMenuRenderer() : base(new DarkColorTable()) { RoundedEdges = false; }

        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        {
            var graphics = e.Graphics;
            var bounds = new Rectangle(Point.Empty, e.ToolStrip.Size);
            if (bounds.Width <= 0 || bounds.Height <= 0) return;

            using (var background = new SolidBrush(DarkTheme.Surface))
                graphics.FillRectangle(background, bounds);

            // Plain strips stop at the flat fill. Dropdowns also get an anti-aliased rounded fill
            // so the clipped corners blend smoothly.
            if (e.ToolStrip is not ToolStripDropDown || bounds.Width <= 2 || bounds.Height <= 2) return;

            var previousSmoothingMode = graphics.SmoothingMode;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (var path = DarkTheme.RoundedPath(new RectangleF(0, 0, bounds.Width, bounds.Height),
                       DarkMenu.CornerRadius))
            using (var brush = new SolidBrush(DarkTheme.Surface))
                graphics.FillPath(brush, path);
            graphics.SmoothingMode = previousSmoothingMode;
        }

        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {
            if (e.ToolStrip is not ToolStripDropDown)
            {
                // Only dropdowns get the custom border; other strips keep the base border drawn
                // from the colour table.
                base.OnRenderToolStripBorder(e);
                return;
            }

            var graphics = e.Graphics;
            var width = e.ToolStrip.Width;
            var height = e.ToolStrip.Height;
            if (width <= 2 || height <= 2) return;

            var previousSmoothingMode = graphics.SmoothingMode;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The half-pixel inset centres the 1px pen on pixels. For width 200 the path runs from
            // 0.5 to 199.5.
            using (var path = DarkTheme.RoundedPath(new RectangleF(0.5f, 0.5f, width - 1f, height - 1f),
                       DarkMenu.CornerRadius))
            using (var pen = new Pen(DarkTheme.Hairline))
                graphics.DrawPath(pen, path);

            // Draws the highlight from x=8 to width-8 so it stays inside the corners. Width 19
            // gives 8..11, so narrower strips skip it.
            if (width > 18)
            {
                using var highlight = new Pen(DarkTheme.TopHighlight);
                graphics.DrawLine(highlight, DarkMenu.CornerRadius, 0.5f,
                                  width - DarkMenu.CornerRadius, 0.5f);
            }

            graphics.SmoothingMode = previousSmoothingMode;
        }

        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            // Disabled rows and anything that is not a menu item get no chip.
            if (e.Item is not ToolStripMenuItem { Enabled: true } menuItem) return;

            // A parent row keeps its chip while its submenu is showing.
            var hasDropDown = menuItem.HasDropDownItems && menuItem.DropDown.Visible;
            var isHighlighted = menuItem.Selected || menuItem.Pressed || hasDropDown;
            if (!isHighlighted) return;

            // Clamping to the owner's client width keeps chips clear of the scroll controls.
            var usableWidth = menuItem.Owner is { } owner
                ? Math.Min(menuItem.Width, owner.ClientSize.Width - menuItem.Bounds.X)
                : menuItem.Width;
            // For a row 200 by 30 with full usable width, inflating by -3/-1 gives a chip at (3,1)
            // sized 194 by 28.
            var rect = Rectangle.Inflate(new Rectangle(0, 0, usableWidth, menuItem.Height),
                                         -ChipInsetX, -ChipInsetY);
            if (rect.Width <= 0 || rect.Height <= 0) return;

            var graphics = e.Graphics;
            var previousSmoothingMode = graphics.SmoothingMode;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (var path = DarkTheme.RoundedPath(new RectangleF(rect.X, rect.Y, rect.Width, rect.Height),
                       ChipRadius))
            using (var brush = new SolidBrush(menuItem.Pressed && !hasDropDown
                       ? DarkTheme.SurfaceHover : DarkTheme.Selection))
                graphics.FillPath(brush, path);
            graphics.SmoothingMode = previousSmoothingMode;
        }

        protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
        {
            if (e.Vertical) { base.OnRenderSeparator(e); return; }

            var bounds = new Rectangle(Point.Empty, e.Item.Size);
            // Keeps the rule 8px from each side. A separator 16px wide or narrower draws nothing.
            const int inset = 8;
            var left = bounds.Left + inset;
            var right = bounds.Right - inset;
            if (right <= left) return;

            var y = bounds.Top + bounds.Height / 2;
            using var pen = new Pen(DarkTheme.Hairline);
            e.Graphics.DrawLine(pen, left, y, right, y);
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            // Empty text draws nothing, so image-only rows skip this.
            if (string.IsNullOrEmpty(e.Text)) return;

            var font = DarkTheme.UiFont;
            var color = e.Item.Enabled ? DarkTheme.TextPrimary : DarkTheme.TextMuted;

            // The top comes from the item's Padding.Top (8 with ItemPadding), not TextRectangle.Y.
            // The height is at least the font height plus 2.
            var rect = new Rectangle(e.TextRectangle.X, e.Item.Padding.Top, e.TextRectangle.Width,
                                     Math.Max(font.Height + 2, e.TextRectangle.Height));
            // NoPrefix shows '&' literally instead of as a mnemonic underline. EndEllipsis cuts
            // long labels with "...".
            TextRenderer.DrawText(e.Graphics, e.Text, font, rect, color,
                TextFormatFlags.Left | TextFormatFlags.NoPrefix |
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
        }

        protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
        {
            // A null item counts as enabled and gets the primary colour.
            e.ArrowColor = e.Item?.Enabled == false ? DarkTheme.TextMuted : DarkTheme.TextPrimary;
            base.OnRenderArrow(e);
        }

        protected override void OnRenderImageMargin(ToolStripRenderEventArgs e)
        {
            // A flat fill replaces the base gradient margin behind icons and check marks.
            using var brush = new SolidBrush(DarkTheme.Surface);
            e.Graphics.FillRectangle(brush, e.AffectedBounds);
        }

        protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
        {
            // Only checked menu items draw a tick. The base check box is never drawn.
            if (e.Item is not ToolStripMenuItem { Checked: true }) return;

            var graphics = e.Graphics;
            var previousSmoothingMode = graphics.SmoothingMode;
            var previousPixelOffsetMode = graphics.PixelOffsetMode;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;

            var room = e.ImageRectangle;
            var font = DarkTheme.UiFont;
            // Centres the tick in the image rectangle. When that rectangle has no width, it falls
            // back to 8px past the left padding.
            var centreX = room.Width > 0
                ? room.X + room.Width / 2f
                : e.Item.Padding.Left + 8f;
            var centreY = e.Item.Padding.Top + font.Height / 2f;
            // Tick size follows the font but never drops below 3.5. A font height of 20 gives 5.6.
            var scale = Math.Max(3.5f, font.Height * 0.28f);

            using var pen = new Pen(e.Item.Enabled ? DarkTheme.TextPrimary : DarkTheme.TextMuted, 1.75f)
            {
                StartCap = LineCap.Round,
                EndCap = LineCap.Round,
                LineJoin = LineJoin.Round
            };

            // Left arm, bottom vertex, right tip. With scale 5.6 the tick spans about 12.0 wide
            // and 9.8 tall around the centre.
            graphics.DrawLines(pen,
            [
                new PointF(centreX - scale, centreY + scale * 0.05f),
                new PointF(centreX - scale * 0.2f, centreY + scale * 0.9f),
                new PointF(centreX + scale * 1.15f, centreY - scale * 0.85f)
            ]);
            graphics.PixelOffsetMode = previousPixelOffsetMode;
            graphics.SmoothingMode = previousSmoothingMode;
        }
    }

    sealed class DarkColorTable : ProfessionalColorTable
    {
        /// <summary>
        /// Read once when the type initialises and reused for every selection and border colour
        /// below.
        /// </summary>
        static readonly Color SelBg = DarkTheme.Selection;

        /// <summary>
        /// Turning off system colours makes the table return these overrides instead of the system
        /// palette.
        /// </summary>
        public DarkColorTable() { UseSystemColors = false; }

        /// <summary>
        /// These cover what the base renderer still paints, such as the top-level strip's border
        /// and gradients.
        /// </summary>
        public override Color ToolStripDropDownBackground => DarkTheme.Surface;
        public override Color MenuStripGradientBegin => DarkTheme.Surface;
        public override Color MenuStripGradientEnd => DarkTheme.Surface;
        public override Color ImageMarginGradientBegin => DarkTheme.Surface;
        public override Color ImageMarginGradientMiddle => DarkTheme.Surface;
        public override Color ImageMarginGradientEnd => DarkTheme.Surface;
        public override Color MenuItemSelected => SelBg;
        public override Color MenuItemSelectedGradientBegin => SelBg;
        public override Color MenuItemSelectedGradientEnd => SelBg;
        public override Color MenuItemPressedGradientBegin => DarkTheme.SurfaceElevated;
        public override Color MenuItemPressedGradientEnd => DarkTheme.SurfaceElevated;
        public override Color MenuItemBorder => SelBg;
        public override Color MenuBorder => DarkTheme.Hairline;
        public override Color SeparatorDark => DarkTheme.Hairline;
        public override Color SeparatorLight => DarkTheme.Hairline;
        /// <summary>
        /// Matching the surface leaves no visible box behind the custom tick.
        /// </summary>
        public override Color CheckBackground => DarkTheme.Surface;
        public override Color CheckSelectedBackground => DarkTheme.Surface;
        public override Color CheckPressedBackground => DarkTheme.Surface;
    }
}
