/*
 * Shows one tray education tip as a small topmost bubble near the bottom-right of the working area
 * of the screen under the mouse, without taking focus. The bubble raises at most one of three
 * outcomes: Accepted when Got it is pressed, DisabledSeries when it is pressed with the don't-show
 * box checked, and Deferred when it is dismissed through DismissWithoutAck or closed any other
 * way. The _resolved flag lets only the first path to run raise an event. Texts follow the current
 * language through Lang.Changed, and OnLoad sizes the bubble before placing it.
 */
using System.Drawing;
using System.Windows.Forms;
using SELVILOR.App.Localization;
using SELVILOR.App.Services;

namespace SELVILOR.App.UI;

internal sealed class TrayEducationTipForm : DarkCardForm
{
    /// <summary>
    /// Win32 extended styles: no-activate keeps the bubble from taking focus when shown, and tool
    /// window keeps it out of the taskbar and the Alt+Tab list. Both are OR-ed into CreateParams
    /// below.
    /// </summary>
    private const int WsExNoActivate = 0x08000000;
    private const int WsExToolWindow = 0x00000080;
    private const int CardWidth = 348;
    /// <summary>
    /// Wrap width for the body: the 348-pixel card width less the body label's 20 + 20 horizontal
    /// padding, which gives 308.
    /// </summary>
    private const int BodyWidth = CardWidth - 40;

    private readonly TrayEducationTip _tip;
    private readonly Label _progress;
    private readonly Label _body;
    private readonly FlowLayoutPanel _icons;
    private readonly DarkCheckBox _dontShowAgain;
    private readonly Button _gotIt;
    private readonly Panel _footer;
    /// <summary>
    /// Set by whichever of CompleteAccepted or DismissWithoutAck runs first. Once it is true, the
    /// other path and the FormClosed handler raise nothing.
    /// </summary>
    private bool _resolved;

    public event Action? Accepted;

    public event Action? Deferred;

    public event Action? DisabledSeries;

    public TrayEducationTipForm(TrayEducationTip tip)
    {
        _tip = tip;

        CardTitle = "GarriRa";
        ShowCloseButton = false;
        ShowInTaskbar = false;
        TopMost = true;
        Width = CardWidth;
        MinimumSize = new Size(CardWidth, 160);
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;

        _progress = new Label
        {
            AutoSize = true,
            Dock = DockStyle.Top,
            Padding = new Padding(20, 12, 20, 0),
            ForeColor = DarkTheme.TextMuted,
            Font = DarkTheme.UiFont,
            BackColor = Color.Transparent
        };

        _icons = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            WrapContents = false,
            Padding = new Padding(20, 8, 20, 0),
            Margin = Padding.Empty,
            BackColor = Color.Transparent
        };

        // Each icon kind in the tip gets an active, non-focusable button. TranslateHuEn gets a
        // fixed 88 x 34 size, and the other kinds keep the button's own size.
        foreach (OverlayAiIconKind kind in tip.Icons)
        {
            OverlayAiIconButton btn = new()
            {
                Kind = kind,
                Active = true,
                TabStop = false,
                Cursor = Cursors.Default,
                FixedSize = kind == OverlayAiIconKind.TranslateHuEn
                    ? new Size(88, 34)
                    : null
            };

            _icons.Controls.Add(btn);
        }

        // The body's height is set in FitHeight (FitLabelHeight) rather than auto-sized.
        _body = new Label
        {
            Dock = DockStyle.Top,
            MaximumSize = new Size(BodyWidth, 0),
            Padding = new Padding(20, 8, 20, 12),
            ForeColor = DarkTheme.TextPrimary,
            Font = DarkTheme.HelpFont,
            BackColor = Color.Transparent
        };

        _dontShowAgain = new DarkCheckBox
        {
            AutoSize = true,
            Margin = new Padding(0),
            ForeColor = DarkTheme.TextPrimary,
            BackColor = DarkTheme.Background
        };

        _gotIt = new Button
        {
            AutoSize = false,
            Size = new Size(112, 34),
            Margin = new Padding(0)
        };
        DarkTheme.StyleButton(_gotIt, DarkTheme.ButtonKind.Primary);
        _gotIt.Click += (_, _) => CompleteAccepted();

        _footer = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 64,
            Padding = new Padding(20, 8, 20, 16),
            BackColor = DarkTheme.Background
        };

        // Column 0 takes all spare width so the check box sits at the left, and column 1 sizes to
        // the button so Got it sits at the right.
        TableLayoutPanel footerLayout = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            BackColor = DarkTheme.Background
        };
        footerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        footerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        footerLayout.Controls.Add(_dontShowAgain, 0, 0);
        footerLayout.Controls.Add(_gotIt, 1, 0);
        _dontShowAgain.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        _gotIt.Anchor = AnchorStyles.Top | AnchorStyles.Right;

        _footer.Controls.Add(footerLayout);

        // Docked controls are laid out in reverse of the order they were added. Progress is added
        // last and ends up at the top, followed by icons and then body, with the footer at the
        // bottom. The icons panel is left out when the tip has no icons.
        ContentPanel.Controls.Add(_footer);
        ContentPanel.Controls.Add(_body);

        if (_icons.Controls.Count > 0)
        {
            ContentPanel.Controls.Add(_icons);
        }

        ContentPanel.Controls.Add(_progress);

        AcceptButton = _gotIt;

        ApplyTexts();
        Lang.Changed += OnLanguageChanged;
        // Closing by any route other than the two resolving methods still raises Deferred, so an
        // unacknowledged tip is reported. The language handler is detached here.
        FormClosed += (_, _) =>
        {
            Lang.Changed -= OnLanguageChanged;
            if (!_resolved)
            {
                Deferred?.Invoke();
            }
        };
    }

    protected override bool ShowWithoutActivation => true;

    protected override CreateParams CreateParams
    {
        get
        {
            CreateParams cp = base.CreateParams;
            cp.ExStyle |= WsExNoActivate | WsExToolWindow;
            return cp;
        }
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Height must be final before PositionNearTray runs, because that method uses Height to
        // keep the bottom edge 12 pixels above the working area.
        FitHeight();
        PositionNearTray();
    }

    /// <summary>Closes the bubble without counting the tip as shown.</summary>
    public void DismissWithoutAck()
    {
        if (_resolved)
        {
            return;
        }

        // The flag is set before Close so that the FormClosed handler does not raise Deferred a
        // second time.
        _resolved = true;
        Deferred?.Invoke();
        if (!IsDisposed)
        {
            Close();
        }
    }

    private void CompleteAccepted()
    {
        if (_resolved)
        {
            return;
        }

        _resolved = true;
        // The two outcomes are exclusive: when the box is checked, only DisabledSeries is raised
        // and Accepted is not.
        if (_dontShowAgain.Checked)
        {
            DisabledSeries?.Invoke();
        }
        else
        {
            Accepted?.Invoke();
        }

        Close();
    }

    private void OnLanguageChanged()
    {
        ApplyTexts();
    }

    private void ApplyTexts()
    {
        CardTitle = "GarriRa";
        // The progress text is formatted from the tip's catalog index and the catalog count, and
        // it is rebuilt on each language change.
        _progress.Text = Lang.T(
            "tray_edu_progress",
            _tip.CatalogIndex,
            TrayEducationCatalog.Count);
        _body.Text = Lang.T(_tip.BodyKey);
        _dontShowAgain.Text = Lang.T("ai_accuracy_notice_dont_show");
        _gotIt.Text = Lang.T("ai_accuracy_notice_ok");
    }

    private void FitHeight()
    {
        // chrome is the part of the form's height that lies outside the content panel. Total
        // height = chrome + the icon row (0 when there are no icons) + progress + the body fitted
        // to 308 pixels + the 64-pixel footer, and it never goes below the 160-pixel minimum.
        int chrome = Height - ContentPanel.ClientSize.Height;
        int iconHeight = _icons.Controls.Count > 0 ? _icons.PreferredSize.Height : 0;
        int textHeight = _progress.PreferredSize.Height + FitLabelHeight(_body, BodyWidth);
        Height = Math.Max(
            MinimumSize.Height,
            chrome + iconHeight + textHeight + _footer.Height);
    }

    private void PositionNearTray()
    {
        Screen screen = Screen.FromPoint(Cursor.Position);
        Rectangle work = screen.WorkingArea;
        // Example: a 1920 x 1040 working area at 0,0 and a 348 x 300 bubble give X = max(12, 1560)
        // = 1560 and Y = max(12, 728) = 728. The clamps keep the top-left corner 12 pixels inside
        // the area when the bubble does not fit.
        Location = new Point(
            Math.Max(work.Left + 12, work.Right - Width - 12),
            Math.Max(work.Top + 12, work.Bottom - Height - 12));
    }
}
