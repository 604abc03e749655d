using System.Drawing.Drawing2D;
using SELVILOR.App.Localization;

namespace SELVILOR.App.UI;

/// <summary>
/// Non-activating trial card beside the tray: one text (a Lang key) and, for progress and reward
/// cards, a bar filled to the usage ratio. "Got it" closes it; the host closes it with
/// <see cref="DismissWithoutAck"/> when a recording starts. <see cref="UpdateNoticeCardForm"/>
/// is the same card with a fixed text and no bar.
/// </summary>
internal class TrialEngagementCardForm : DarkCardForm
{
    private const int WsExNoActivate = 0x08000000;
    private const int WsExToolWindow = 0x00000080;
    protected const int CardWidth = 348;
    private const int SideMargin = 20;

    private readonly Func<string> _bodyText;
    private readonly Label _body;
    private readonly UsageBar? _bar;
    private readonly Button _gotIt;
    private readonly Panel _footer;

    public TrialEngagementCardForm(string bodyKey, double? ratio)
        : this(() => Lang.T(bodyKey), ratio)
    {
    }

    /// <param name="bodyText">The body's text, read again when the language changes.</param>
    protected TrialEngagementCardForm(Func<string> bodyText, double? ratio)
    {
        _bodyText = bodyText;

        CardTitle = AppBranding.Name;
        ShowCloseButton = false;
        ShowInTaskbar = false;
        TopMost = true;
        Width = CardWidth;
        MinimumSize = new Size(CardWidth, 150);
        StartPosition = FormStartPosition.Manual;

        // Placed by LayoutCard, which measures the wrapped text itself.
        _body = new Label
        {
            AutoSize = false,
            ForeColor = DarkTheme.TextPrimary,
            Font = DarkTheme.HelpFont,
            BackColor = Color.Transparent,
        };

        if (ratio is { } value)
        {
            _bar = new UsageBar { Ratio = Math.Max(0, Math.Min(1, value)) };
        }

        _gotIt = new Button
        {
            AutoSize = false,
            Size = new Size(112, 34),
            Dock = DockStyle.Right,
        };
        DarkTheme.StyleButton(_gotIt, DarkTheme.ButtonKind.Primary);
        _gotIt.Click += (_, _) => Close();

        _footer = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 64,
            Padding = new Padding(20, 12, 20, 18),
            BackColor = DarkTheme.Background,
        };
        _footer.Controls.Add(_gotIt);

        ContentPanel.Controls.Add(_footer);
        ContentPanel.Controls.Add(_body);
        if (_bar != null)
            ContentPanel.Controls.Add(_bar);

        AcceptButton = _gotIt;
        ApplyTexts();
        Lang.Changed += ApplyTexts;
        FormClosed += (_, _) => Lang.Changed -= ApplyTexts;
    }

    protected override bool ShowWithoutActivation => true;

    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            cp.ExStyle |= WsExNoActivate | WsExToolWindow;
            return cp;
        }
    }

    /// <summary>Closes the card because the user got busy; nothing about it is recorded.</summary>
    public void DismissWithoutAck()
    {
        if (!IsDisposed)
            Close();
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        LayoutCard();
        PositionNearTray();
    }

    private void ApplyTexts()
    {
        CardTitle = AppBranding.Name;
        _body.Text = _bodyText();
        _gotIt.Text = Lang.T("ai_accuracy_notice_ok");
        if (IsHandleCreated)
            LayoutCard();
    }

    /// <summary>
    /// The text at the top, wrapped to the card's width, the bar under it and the footer at the
    /// bottom; the card's height follows the text.
    /// </summary>
    private void LayoutCard()
    {
        var width = ContentPanel.ClientSize.Width - 2 * SideMargin;
        var textHeight = TextRenderer.MeasureText(_body.Text, _body.Font, new Size(width, int.MaxValue), TextFormatFlags.WordBreak).Height;
        _body.SetBounds(SideMargin, 16, width, textHeight);
        var bottom = _body.Bottom + 12;
        if (_bar != null)
        {
            _bar.SetBounds(SideMargin, bottom, width, 8);
            bottom = _bar.Bottom + 12;
        }

        var chrome = Height - ContentPanel.ClientSize.Height;
        Height = Math.Max(MinimumSize.Height, chrome + bottom + _footer.Height);
    }

    private void PositionNearTray()
    {
        var work = Screen.FromPoint(Cursor.Position).WorkingArea;
        Location = new Point(
            Math.Max(work.Left + 12, work.Right - Width - 12),
            Math.Max(work.Top + 12, work.Bottom - Height - 12));
    }

    /// <summary>A rounded track filled to Ratio with the accent colour.</summary>
    private sealed class UsageBar : Control
    {
        public UsageBar()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                     | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
            BackColor = DarkTheme.Background;
        }

        public double Ratio { get; set; }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(BackColor);
            if (Width <= 2 || Height <= 2)
                return;

            g.SmoothingMode = SmoothingMode.AntiAlias;
            var track = new Rectangle(0, 0, Width - 1, Height - 1);
            using (var path = DarkTheme.RoundedRect(track, Height / 2))
            using (var brush = new SolidBrush(DarkTheme.ProgressTrack))
                g.FillPath(brush, path);

            var filled = (int)Math.Round(track.Width * Ratio);
            if (filled < 2)
                return;
            using (var path = DarkTheme.RoundedRect(new Rectangle(0, 0, filled, track.Height), Height / 2))
            using (var brush = new SolidBrush(DarkTheme.Accent))
                g.FillPath(brush, path);
        }
    }
}
