/*
 * Runs a modal dialog in which the user must tick acceptance of three legal documents (EULA,
 * privacy, third-party) before Continue is enabled. Each document sits in a card with an Open
 * button that shows a LegalDocumentViewerForm beside this dialog. Every checkbox change runs
 * Changed to gate Continue. Continue ends with OK and Back with Cancel, while FormClosing refuses
 * other closes. While any viewer is open, _openDocumentCount keeps TopMost off. Lang.Changed
 * refreshes the texts and is unsubscribed in Dispose.
 */
using SELVILOR.App.Localization;
using SELVILOR.App.Services;

namespace SELVILOR.App.UI;

public sealed class LegalAcceptanceForm : DarkCardForm
{
    /// <summary>
    /// Serves as both the fixed width of each card's right column and the Open button's maximum
    /// width, so the button can never be wider than its column.
    /// </summary>
    private const int OpenButtonWidth = 126;
    private const int CardRowHeight = 96;
    /// <summary>
    /// The EULA card is 20 px taller than the other two cards.
    /// </summary>
    private const int EulaCardRowHeight = 116;
    private readonly DarkCheckBox _eula;
    private readonly DarkCheckBox _privacy;
    private readonly DarkCheckBox _thirdParty;
    private readonly DarkCheckBox _marketingOptOut;
    private readonly Label _eulaTitle;
    private readonly Label _privacyTitle;
    private readonly Label _thirdPartyTitle;
    private readonly Label _intro;
    private readonly Button _continue;
    private readonly Button _back;
    /// <summary>
    /// Passed to each viewer to pick the document text, so a viewer's body keeps this language
    /// while titles follow Lang.T.
    /// </summary>
    private readonly string _language;
    /// <summary>
    /// Counts viewer windows currently open; TopMost is switched off when it leaves zero and back
    /// on when it returns to zero.
    /// </summary>
    private int _openDocumentCount;

    /// <summary>
    /// Read by the caller after the dialog closes; the checkbox starts from the constructor's
    /// marketingOptOut argument.
    /// </summary>
    public bool MarketingOptOut => _marketingOptOut.Checked;

    public LegalAcceptanceForm(string language, bool allowBack = true, bool marketingOptOut = false)
    {
        _language = language;
        CardTitle = Lang.T("legal_accept_title");
        ShowCloseButton = false;
        Width = 580;
        Height = 568;
        MinimumSize = new Size(540, 548);
        DemandsForeground = true;

        // The intro's height is measured in OnLoad and on a language change rather than
        // auto-sized: Mono's AutoSize label wraps at MaximumSize without the padding, so it comes
        // out a line short.
        _intro = new Label
        {
            Dock = DockStyle.Top,
            Padding = new Padding(20, 16, 20, 12),
            Text = Lang.T("legal_accept_intro"),
            ForeColor = DarkTheme.TextMuted,
            BackColor = Color.Transparent,
            Font = DarkTheme.HelpFont,
        };

        _eula = CreateAcceptCheck();
        _privacy = CreateAcceptCheck();
        _thirdParty = CreateAcceptCheck();

        _eulaTitle = CreateTitleLabel();
        _privacyTitle = CreateTitleLabel();
        _thirdPartyTitle = CreateTitleLabel();

        _marketingOptOut = new DarkCheckBox
        {
            AutoSize = true,
            Checked = marketingOptOut,
            Margin = new Padding(0),
            BackColor = DarkTheme.Background,
        };

        // At this point _continue and _back are still null, which is why ApplyTexts null-checks
        // them.
        ApplyTexts();

        var cardRows = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20, 0, 20, 12), BackColor = DarkTheme.Background };

        var eulaCard = BuildCard(_eulaTitle, _eula, LegalDocumentKind.Eula, EulaCardRowHeight);
        var privacyCard = BuildCard(_privacyTitle, _privacy, LegalDocumentKind.Privacy);
        var thirdPartyCard = BuildCard(_thirdPartyTitle, _thirdParty, LegalDocumentKind.ThirdParty);

        eulaCard.Dock = DockStyle.Top;
        privacyCard.Dock = DockStyle.Top;
        thirdPartyCard.Dock = DockStyle.Top;

        // Top-docked siblings stack in reverse order of adding, so the EULA card, added last, ends
        // up at the top: EULA, gap, privacy, gap, third party.
        cardRows.Controls.Add(thirdPartyCard);
        cardRows.Controls.Add(CreateCardGap());
        cardRows.Controls.Add(privacyCard);
        cardRows.Controls.Add(CreateCardGap());
        cardRows.Controls.Add(eulaCard);

        _continue = new Button
        {
            Text = Lang.T("legal_accept_continue"),
            AutoSize = false,
            Size = new Size(136, 38),
            Enabled = false,
        };
        DarkTheme.StyleButton(_continue, DarkTheme.ButtonKind.Primary);
        _continue.Click += (_, _) =>
        {
            // Checks all three boxes again, so OK is set only when every box is ticked, whatever
            // the button's Enabled state.
            if (_eula.Checked && _privacy.Checked && _thirdParty.Checked)
            {
                DialogResult = DialogResult.OK;
                Close();
            }
        };

        _back = new Button
        {
            Text = Lang.T("wizard_back"),
            AutoSize = false,
            Size = new Size(112, 38),
            Visible = allowBack,
            Enabled = allowBack,
            Margin = new Padding(0, 0, 12, 0),
        };
        DarkTheme.StyleButton(_back, DarkTheme.ButtonKind.Secondary);
        _back.Click += (_, _) =>
        {
            DialogResult = DialogResult.Cancel;
            Close();
        };

        // Right-to-left flow puts Continue, added first, at the right edge, with Back to its left
        // separated by Back's 12 px right margin.
        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.RightToLeft,
            Height = 64,
            Padding = new Padding(16, 12, 20, 16),
            BackColor = DarkTheme.Background,
        };
        buttons.Controls.Add(_continue);
        if (allowBack)
            buttons.Controls.Add(_back);

        var optOutArea = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 36,
            Padding = new Padding(36, 8, 20, 0),
            BackColor = DarkTheme.Background,
        };
        _marketingOptOut.Dock = DockStyle.Fill;
        optOutArea.Controls.Add(_marketingOptOut);

        // Docking is resolved in reverse z-order (the last added first), so the fill panel is
        // added first and takes only the space that the bottom-docked opt-out strip and buttons
        // and the intro, added last and docked at the very top, leave.
        ContentPanel.Controls.Add(cardRows);
        ContentPanel.Controls.Add(buttons);
        ContentPanel.Controls.Add(optOutArea);
        ContentPanel.Controls.Add(_intro);
        // Runs again now that every control exists, so the null-guarded Continue and Back texts
        // are set too.
        ApplyTexts();
        _eula.CheckedChanged += Changed;
        _privacy.CheckedChanged += Changed;
        _thirdParty.CheckedChanged += Changed;
        // Closing for a Windows shutdown or from Task Manager is never blocked; the result becomes
        // Abort unless Continue already set OK. Any other close is refused unless Continue or Back
        // set OK or Cancel first. For example, Alt+F4 leaves DialogResult at None and is
        // cancelled.
        FormClosing += (_, e) =>
        {
            if (e.CloseReason is CloseReason.WindowsShutDown or CloseReason.TaskManagerClosing)
            {
                if (DialogResult != DialogResult.OK)
                    DialogResult = DialogResult.Abort;
                return;
            }

            if (DialogResult is not (DialogResult.OK or DialogResult.Cancel))
                e.Cancel = true;
        };
        // Lang.Changed is reached through the type, so this handler keeps the form referenced
        // until Dispose removes it.
        Lang.Changed += OnLangChanged;
    }

    private static Panel CreateCardGap() =>
        new()
        {
            Dock = DockStyle.Top,
            Height = 12,
            BackColor = DarkTheme.Background,
        };

    private static DarkCheckBox CreateAcceptCheck() =>
        new()
        {
            AutoSize = true, Margin = new Padding(0),
        };

    private static Label CreateTitleLabel() =>
        new()
        {
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 4),
            ForeColor = DarkTheme.TextPrimary,
            BackColor = Color.Transparent,
            Font = DarkTheme.HeaderFont,
        };

    /// <summary>
    /// Refreshes every localized string. The EULA and privacy boxes have their own wording, while
    /// the third-party box uses the generic legal_accept_checkbox text.
    /// </summary>
    private void ApplyTexts()
    {
        _intro.Text = Lang.T("legal_accept_intro");
        _eulaTitle.Text = Lang.T("legal_accept_eula_title");
        _privacyTitle.Text = Lang.T("legal_accept_privacy_title");
        _thirdPartyTitle.Text = Lang.T("legal_accept_third_party_title");
        var accept = Lang.T("legal_accept_checkbox");
        _eula.Text = Lang.T("legal_accept_eula_checkbox");
        _privacy.Text = Lang.T("legal_accept_privacy_checkbox");
        if (_marketingOptOut != null)
            _marketingOptOut.Text = Lang.T("legal_marketing_opt_out");
        _thirdParty.Text = accept;
        if (_continue != null)
            _continue.Text = Lang.T("legal_accept_continue");
        if (_back != null)
            _back.Text = Lang.T("wizard_back");
    }

    /// <summary>
    /// Refits the intro after the texts change, because a translation can wrap to a different
    /// number of lines.
    /// </summary>
    private void OnLangChanged()
    {
        CardTitle = Lang.T("legal_accept_title");
        ApplyTexts();
        FitIntro();
    }

    /// <summary>
    /// Fits the intro after the base load, when ContentPanel has its laid-out width.
    /// </summary>
    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        FitIntro();
    }

    private void FitIntro() => FitLabelHeight(_intro, ContentPanel.ClientSize.Width);

    /// <summary>
    /// Builds one card as a 2×2 grid: the title bottom-aligned in the top-left cell, the checkbox
    /// in the bottom-left cell, and the Open button host spanning both rows in the fixed right
    /// column. The caller docks the returned card.
    /// </summary>
    private Panel BuildCard(Label title, DarkCheckBox accept, LegalDocumentKind kind, int height = CardRowHeight)
    {
        var card = new DarkSurfacePanel(DarkTheme.SurfaceElevated) { Height = height, Padding = new Padding(16, 12, 12, 12) };
        var grid = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 2,
            BackColor = Color.Transparent,
        };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, OpenButtonWidth));
        grid.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        grid.RowStyles.Add(new RowStyle(SizeType.Percent, 50));

        title.Dock = DockStyle.Fill;
        title.TextAlign = ContentAlignment.BottomLeft;
        accept.BackColor = DarkTheme.SurfaceElevated;
        accept.Dock = DockStyle.Fill;
        accept.TextAlign = ContentAlignment.MiddleLeft;

        // The button auto-sizes to its localized text within 118–126 px width. Anchor None keeps
        // the grid from stretching it, and CenterControl sets its position.
        var open = new Button
        {
            Text = Lang.T("legal_accept_open"),
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            MinimumSize = new Size(118, 34),
            MaximumSize = new Size(OpenButtonWidth, 40),
            Anchor = AnchorStyles.None,
        };
        DarkTheme.StyleButton(open, DarkTheme.ButtonKind.Secondary);
        open.Click += (_, _) => ShowDocument(kind);

        var openHost = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.Transparent,
            Padding = new Padding(0),
        };
        openHost.Controls.Add(open);
        // Recenters when either the host or the button changes size, for example after the button
        // re-measures its text.
        openHost.Resize += (_, _) => CenterControl(open, openHost);
        open.SizeChanged += (_, _) => CenterControl(open, openHost);

        grid.Controls.Add(title, 0, 0);
        grid.Controls.Add(accept, 0, 1);
        grid.Controls.Add(openHost, 1, 0);
        grid.SetRowSpan(openHost, 2);

        card.Controls.Add(grid);
        return card;
    }

    /// <summary>
    /// Centers child in parent's client area, clamping at zero so an oversized child sits at the
    /// top-left edge. Example: parent 126 wide, child 118 → x = 4; parent 100, child 118 →
    /// (100−118)/2 = −9, clamped to 0.
    /// </summary>
    private static void CenterControl(Control child, Control parent)
    {
        child.Location = new Point(
            Math.Max(0, (parent.ClientSize.Width - child.Width) / 2),
            Math.Max(0, (parent.ClientSize.Height - child.Height) / 2));
    }

    private void ShowDocument(LegalDocumentKind kind)
    {
        // The default arm covers ThirdParty and any other kind value.
        var title = kind switch
        {
            LegalDocumentKind.Eula => Lang.T("legal_accept_eula_title"),
            LegalDocumentKind.Privacy => Lang.T("legal_accept_privacy_title"),
            _ => Lang.T("legal_accept_third_party_title"),
        };

        var viewer = new LegalDocumentViewerForm(kind, _language, title);
        // Only the first open viewer clears TopMost, since a topmost dialog could otherwise cover
        // the viewer; later viewers just raise the count.
        if (_openDocumentCount == 0)
            TopMost = false;

        _openDocumentCount++;
        // Each viewer, when it closes, decrements the count, restores TopMost once none remain,
        // and disposes itself.
        viewer.FormClosed += (_, _) =>
        {
            _openDocumentCount--;
            if (_openDocumentCount == 0)
                TopMost = true;
            viewer.Dispose();
        };

        FormPlacement.ShowBesideOwner(viewer, this);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            Lang.Changed -= OnLangChanged;
        base.Dispose(disposing);
    }

    /// <summary>
    /// Shared by all three acceptance checkboxes; the marketing opt-out is not wired here and does
    /// not affect Continue.
    /// </summary>
    private void Changed(object? _, EventArgs __)
    {
        _continue.Enabled = _eula.Checked && _privacy.Checked && _thirdParty.Checked;
    }
}

/// <summary>
/// Shows one legal document's text, read through LegalDocuments.ReadText for the given kind and
/// language, in a read-only scrolling box with an OK button.
/// </summary>
public sealed class LegalDocumentViewerForm : DarkCardForm
{
    public LegalDocumentViewerForm(LegalDocumentKind kind, string language, string title)
    {
        CardTitle = title;

        Width = 660;
        Height = 600;
        MinimumSize = new Size(500, 420);

        var box = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            Dock = DockStyle.Fill,
            Font = DarkTheme.HelpFont,
            BorderStyle = BorderStyle.None,
            BackColor = DarkTheme.Recessed,
            ForeColor = DarkTheme.TextPrimary,
            TabStop = false,
            Text = LegalDocuments.ReadText(kind, language),
        };

        var textCard = new DarkSurfacePanel(DarkTheme.Recessed)
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(12, 12, 8, 12),
        };
        textCard.Controls.Add(box);

        var ok = new Button
        {
            DialogResult = DialogResult.OK,
            Dock = DockStyle.Right,
            Height = 40,
            Width = 132,
            Text = Lang.T("legal_notices_ok"),
        };
        DarkTheme.StyleButton(ok, DarkTheme.ButtonKind.Primary);
        // Closes explicitly in addition to the button's DialogResult, so OK ends the form however
        // it was shown.
        ok.Click += (_, _) => Close();

        var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20, 16, 20, 12), BackColor = DarkTheme.Background };
        body.Controls.Add(textCard);
        var buttons = new Panel { Dock = DockStyle.Bottom, Height = 60, Padding = new Padding(20, 8, 20, 16), BackColor = DarkTheme.Background };
        buttons.Controls.Add(ok);
        // The fill body is added before the bottom-docked button strip so that it takes only the
        // space left above the strip.
        ContentPanel.Controls.Add(body);
        ContentPanel.Controls.Add(buttons);

        // Enter presses OK.
        AcceptButton = ok;
    }
}
