using SELVILOR.App.Localization;

namespace SELVILOR.App.UI;

/// <summary>
/// Non-activating card beside the tray with one update message ("a new version is available" or
/// "updated to …"), already worded by the caller. "Got it" closes it; the host closes it when a
/// recording starts.
/// </summary>
internal sealed class UpdateNoticeCardForm : DarkCardForm
{
    private const int WsExNoActivate = 0x08000000;
    private const int WsExToolWindow = 0x00000080;
    private const int CardWidth = 348;
    private const int SideMargin = 20;

    private readonly Label _body;
    private readonly Panel _footer;

    public UpdateNoticeCardForm(string text)
    {
        CardTitle = AppBranding.Name;
        ShowCloseButton = false;
        ShowInTaskbar = false;
        TopMost = true;
        Width = CardWidth;
        MinimumSize = new Size(CardWidth, 140);
        StartPosition = FormStartPosition.Manual;

        // Placed in OnLoad, which measures the wrapped text itself.
        _body = new Label
        {
            AutoSize = false,
            ForeColor = DarkTheme.TextPrimary,
            Font = DarkTheme.HelpFont,
            BackColor = Color.Transparent,
            Text = text,
        };

        var gotIt = new Button
        {
            AutoSize = false,
            Size = new Size(112, 34),
            Dock = DockStyle.Right,
            Text = Lang.T("ai_accuracy_notice_ok"),
        };
        DarkTheme.StyleButton(gotIt, DarkTheme.ButtonKind.Primary);
        gotIt.Click += (_, _) => Close();

        _footer = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 64,
            Padding = new Padding(20, 12, 20, 18),
            BackColor = DarkTheme.Background,
        };
        _footer.Controls.Add(gotIt);

        ContentPanel.Controls.Add(_footer);
        ContentPanel.Controls.Add(_body);
        AcceptButton = gotIt;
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

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // The text at the top, wrapped to the card's width; the card's height follows it.
        var width = ContentPanel.ClientSize.Width - 2 * SideMargin;
        var textHeight = TextRenderer.MeasureText(_body.Text, _body.Font, new Size(width, int.MaxValue), TextFormatFlags.WordBreak).Height;
        _body.SetBounds(SideMargin, 16, width, textHeight);
        var chrome = Height - ContentPanel.ClientSize.Height;
        Height = Math.Max(MinimumSize.Height, chrome + _body.Bottom + 12 + _footer.Height);
        var work = Screen.FromPoint(Cursor.Position).WorkingArea;
        Location = new Point(
            Math.Max(work.Left + 12, work.Right - Width - 12),
            Math.Max(work.Top + 12, work.Bottom - Height - 12));
    }
}
