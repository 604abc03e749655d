using SELVILOR.App.Localization;

namespace SELVILOR.App.UI;

/// <summary>
/// Modal start-up notice that dictation and AI polish can be wrong. "Got it" closes it; with
/// "Don't show again" ticked, DismissPermanently tells the caller to stop showing it.
/// </summary>
internal sealed class AiAccuracyNoticeForm : DarkCardForm
{
    private const int CardWidth = 460;

    private readonly Label _body;
    private readonly DarkCheckBox _dontShowAgain;
    private readonly Button _ok;
    private readonly Panel _footer;

    public AiAccuracyNoticeForm()
    {
        ShowCloseButton = false;
        DemandsForeground = true;
        Width = CardWidth;
        MinimumSize = new Size(CardWidth, 180);

        // The height is measured in OnLoad (FitLabelHeight) rather than auto-sized.
        _body = new Label
        {
            Dock = DockStyle.Top,
            Padding = new Padding(20, 16, 20, 12),
            ForeColor = DarkTheme.TextPrimary,
            Font = DarkTheme.HelpFont,
            BackColor = Color.Transparent
        };

        _dontShowAgain = new DarkCheckBox
        {
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            Margin = new Padding(0),
            ForeColor = DarkTheme.TextPrimary,
            BackColor = DarkTheme.Background
        };

        _ok = new Button
        {
            AutoSize = false,
            Size = new Size(112, 34),
            Anchor = AnchorStyles.Right,
            Margin = new Padding(0)
        };
        DarkTheme.StyleButton(_ok, DarkTheme.ButtonKind.Primary);
        _ok.Click += (_, _) =>
        {
            DialogResult = DialogResult.OK;
            Close();
        };

        _footer = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 64,
            Padding = new Padding(20, 12, 20, 18),
            BackColor = DarkTheme.Background
        };

        TableLayoutPanel footerLayout = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            BackColor = DarkTheme.Background
        };
        footerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        footerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        footerLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        footerLayout.Controls.Add(_dontShowAgain, 0, 0);
        footerLayout.Controls.Add(_ok, 1, 0);
        _footer.Controls.Add(footerLayout);

        // Reverse dock order: the footer takes the bottom, the body stacks above it.
        ContentPanel.Controls.Add(_footer);
        ContentPanel.Controls.Add(_body);

        AcceptButton = _ok;

        ApplyTexts();
        Lang.Changed += OnLanguageChanged;
    }

    /// <summary>True when the user ticked "Don't show again"; read after ShowDialog returns.</summary>
    public bool DismissPermanently => _dontShowAgain.Checked;

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Height follows the wrapped body text; the base load has already scaled and placed the
        // card, so it is centred again after the fit.
        int chrome = Height - ContentPanel.ClientSize.Height;
        Height = Math.Max(MinimumSize.Height, chrome + FitLabelHeight(_body, ContentPanel.ClientSize.Width) + _footer.Height);
        CenterToScreen();
        _ok.Select();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            Lang.Changed -= OnLanguageChanged;
        base.Dispose(disposing);
    }

    private void OnLanguageChanged() => ApplyTexts();

    private void ApplyTexts()
    {
        CardTitle = Lang.T("ai_accuracy_notice_title");
        _body.Text = Lang.T("ai_accuracy_notice_body");
        _dontShowAgain.Text = Lang.T("ai_accuracy_notice_dont_show");
        _ok.Text = Lang.T("ai_accuracy_notice_ok");
    }
}
