/*
 * Lists every tip from TrayEducationCatalog as a card in a resizable, scrolling window, with an
 * intro on top and a close button in the footer. BuildTipCard creates each card and records its
 * controls in _rows. ApplyTexts then uses _rows to refill the texts on each language change, and
 * FitWrapWidths uses it to size the cards. Cards have fixed heights, so FitWrapWidths recomputes
 * the wrap widths, card heights and scroll extent whenever the scroll area resizes, the texts
 * change or the form loads. The language handler is attached in the constructor and removed in
 * Dispose.
 */
using System.Drawing;
using System.Windows.Forms;
using SELVILOR.App.Localization;
using SELVILOR.App.Services;

namespace SELVILOR.App.UI;

internal sealed class TrayEducationTipsForm : DarkCardForm
{
    private readonly Label _intro;
    private readonly Panel _scroll;
    private readonly TableLayoutPanel _stack;
    private readonly Button _close;
    /// <summary>
    /// Filled only by BuildTipCard during construction, with one entry per catalog tip in catalog
    /// order.
    /// </summary>
    private readonly List<TipRow> _rows = new();

    public TrayEducationTipsForm()
    {
        CardTitle = Lang.T("tray_usage_tips");
        Width = 560;
        Height = 640;
        MinimumSize = new Size(480, 420);
        ShowInTaskbar = false;
        AllowNativeResize = true;

        // The intro's height is set in FitWrapWidths rather than auto-sized: Mono's AutoSize label
        // wraps at MaximumSize without the padding, so it comes out a line short.
        _intro = new Label
        {
            Dock = DockStyle.Top,
            Padding = new Padding(20, 16, 20, 12),
            ForeColor = DarkTheme.TextMuted,
            Font = DarkTheme.HelpFont,
            BackColor = Color.Transparent
        };

        _close = new Button
        {
            AutoSize = false,
            Size = new Size(112, 34),
            Margin = new Padding(0)
        };
        DarkTheme.StyleButton(_close, DarkTheme.ButtonKind.Primary);
        _close.Click += (_, _) => Close();

        // The right-to-left flow puts the single close button at the right edge.
        FlowLayoutPanel footer = new()
        {
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.RightToLeft,
            Height = 64,
            Padding = new Padding(16, 12, 20, 16),
            BackColor = DarkTheme.Background
        };
        footer.Controls.Add(_close);

        _scroll = new Panel
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            Padding = new Padding(20, 0, 16, 0),
            BackColor = DarkTheme.Background
        };

        _stack = new TableLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 1,
            Dock = DockStyle.Top,
            Padding = new Padding(0, 0, 0, 40),
            BackColor = DarkTheme.Background
        };
        _stack.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        IReadOnlyList<TrayEducationTip> tips = TrayEducationCatalog.Tips;
        // Each tip gets one auto-sized row, and each card is placed in the row that matches its
        // catalog position.
        _stack.RowCount = tips.Count;
        for (int i = 0; i < tips.Count; i++)
        {
            _stack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _stack.Controls.Add(BuildTipCard(tips[i]), 0, i);
        }

        _scroll.Controls.Add(_stack);
        // A resize changes the width available for wrapping, so every card has to be measured
        // again.
        _scroll.Resize += (_, _) => FitWrapWidths();

        // Reverse dock order: intro on top, the footer at the bottom, and the fill scroll area,
        // added first and docked last, in the space between.
        ContentPanel.Controls.Add(_scroll);
        ContentPanel.Controls.Add(footer);
        ContentPanel.Controls.Add(_intro);

        // Both Enter and Escape close the window.
        AcceptButton = _close;
        CancelButton = _close;

        // BuildTipCard has already filled _rows by this point, so this first pass sets the texts
        // of every card.
        ApplyTexts();
        Lang.Changed += OnLanguageChanged;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            Lang.Changed -= OnLanguageChanged;
        }

        base.Dispose(disposing);
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        FitWrapWidths();
        // Focus starts on the close button once the sizing pass has run with the real control
        // sizes.
        _close.Select();
    }

    private DarkSurfacePanel BuildTipCard(TrayEducationTip tip)
    {
        DarkSurfacePanel card = new(DarkTheme.SurfaceElevated)
        {
            AutoSize = false,
            Dock = DockStyle.Top,
            Padding = new Padding(16, 12, 16, 12),
            Margin = new Padding(0, 0, 8, 12)
        };

        TableLayoutPanel inner = new()
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 1,
            Dock = DockStyle.Top,
            BackColor = Color.Transparent
        };
        inner.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        Label progress = new()
        {
            AutoSize = true,
            ForeColor = DarkTheme.TextMuted,
            Font = DarkTheme.UiFont,
            BackColor = Color.Transparent,
            Margin = new Padding(0, 0, 0, 4)
        };

        // Rows are appended one at a time: progress first, then an icon row only when the tip has
        // icons, then the body. Each control goes at index RowCount - 1 after the count grows.
        inner.RowCount = 1;
        inner.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        inner.Controls.Add(progress, 0, 0);

        if (tip.Icons.Count > 0)
        {
            FlowLayoutPanel icons = new()
            {
                AutoSize = true,
                WrapContents = false,
                Margin = new Padding(0, 4, 0, 4),
                Padding = Padding.Empty,
                BackColor = Color.Transparent
            };

            foreach (OverlayAiIconKind kind in tip.Icons)
            {
                icons.Controls.Add(new OverlayAiIconButton
                {
                    Kind = kind,
                    Active = true,
                    TabStop = false,
                    Cursor = Cursors.Default,
                    FixedSize = kind == OverlayAiIconKind.TranslateHuEn
                        ? new Size(88, 34)
                        : null
                });
            }

            inner.RowCount++;
            inner.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            inner.Controls.Add(icons, 0, inner.RowCount - 1);
        }

        Label body = new()
        {
            AutoSize = true,
            ForeColor = DarkTheme.TextPrimary,
            Font = DarkTheme.HelpFont,
            BackColor = Color.Transparent,
            Margin = new Padding(0, 4, 0, 0)
        };
        inner.RowCount++;
        inner.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        inner.Controls.Add(body, 0, inner.RowCount - 1);

        card.Controls.Add(inner);
        _rows.Add(new TipRow(tip, progress, body, card, inner));
        return card;
    }

    private void OnLanguageChanged()
    {
        ApplyTexts();
    }

    private void ApplyTexts()
    {
        CardTitle = Lang.T("tray_usage_tips");
        _intro.Text = Lang.T("tray_usage_tips_intro");
        _close.Text = Lang.T("tray_usage_tips_close");

        foreach (TipRow row in _rows)
        {
            row.Progress.Text = Lang.T(
                "tray_edu_progress",
                row.Tip.CatalogIndex,
                TrayEducationCatalog.Count);
            row.Body.Text = Lang.T(row.Tip.BodyKey);
        }

        FitWrapWidths();
    }

    private void FitWrapWidths()
    {
        // Width reserved beside each card: the vertical scroll bar, 16 extra pixels and the scroll
        // panel's 20 + 16 padding. Example: a 524-pixel client width and a 17-pixel scroll bar
        // reserve 69, giving cardWidth = max(200, 455) = 455 and a stack width of max(488, 463) =
        // 488.
        int scrollbar = SystemInformation.VerticalScrollBarWidth + 16 + _scroll.Padding.Horizontal;
        const int minCard = 200;
        int cardWidth = Math.Max(minCard, _scroll.ClientSize.Width - scrollbar);
        // The intro wraps at the content width, but never at less than 200 pixels plus its 40
        // pixels of horizontal padding.
        FitLabelHeight(_intro, Math.Max(200 + _intro.Padding.Horizontal, ContentPanel.ClientSize.Width));
        _stack.Width = Math.Max(
            _scroll.ClientSize.Width - _scroll.Padding.Horizontal,
            cardWidth + 8);

        foreach (TipRow row in _rows)
        {
            // Both labels in each card wrap at cardWidth.
            row.Progress.MaximumSize = new Size(cardWidth, 0);
            row.Body.MaximumSize = new Size(cardWidth, 0);
        }

        // Size each card from labels that already have MaximumSize (no early AutoSize measure).
        foreach (TipRow row in _rows)
        {
            row.Inner.PerformLayout();

            // Example: a 15-pixel progress label and a 60-pixel body, each with 4 pixels of
            // vertical margin and no icon row, give 24 + 19 + 64 = 107 pixels.
            int cardHeight = row.Card.Padding.Vertical;
            foreach (Control child in row.Inner.Controls)
            {
                cardHeight += child.Height + child.Margin.Vertical;
            }

            row.Card.Height = cardHeight;
        }

        _stack.PerformLayout();

        // The scroll extent is the largest of the stack's preferred height, its current height,
        // and each card's bottom edge plus its bottom margin and the stack's 40-pixel bottom
        // padding. A width of 0 sets no horizontal minimum.
        int height = _stack.PreferredSize.Height;
        height = Math.Max(height, _stack.Height);
        foreach (Control card in _stack.Controls)
        {
            height = Math.Max(height, card.Bottom + card.Margin.Bottom + _stack.Padding.Bottom);
        }

        _scroll.AutoScrollMinSize = new Size(0, height);
    }

    /// <summary>
    /// Keeps the controls of one card together so that texts and sizes can be reapplied after
    /// construction.
    /// </summary>
    private sealed record TipRow(
        TrayEducationTip Tip,
        Label Progress,
        Label Body,
        Panel Card,
        TableLayoutPanel Inner);
}
