using SELVILOR.App.Config;
using SELVILOR.App.Localization;
using SELVILOR.App.Services;

namespace SELVILOR.App.UI;

/// <summary>
/// The tray's "Refer a friend" window: the user's referral link (built from the Support ID, or the
/// one the server gives), a copy button, and how many of the required referrals have qualified,
/// as the server reports (until it answers, the last count seen). Copying records LinkCopied in
/// the host's config and saves it.
/// </summary>
internal sealed class ReferralForm : DarkCardForm
{
    private const int WrapWidth = 440;

    private readonly AppConfig _config;
    private readonly ConfigService _configService;
    private readonly TextBox _linkBox;
    private readonly Button _copy;
    private readonly Label _missing;
    private readonly Label _counter;
    private readonly Label _status;
    private string? _link;
    private ReferralMeResponse? _serverStatus;

    public ReferralForm(AppConfig config, ConfigService configService)
    {
        _config = config;
        _configService = configService;
        CardTitle = Lang.T("referral_title");
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(500, 360);
        MinimumSize = new Size(460, 320);

        var intro = MakeLabel(Lang.T("referral_intro"), DarkTheme.TextPrimary);
        intro.Margin = new Padding(0, 0, 0, 12);

        var linkLabel = MakeLabel(Lang.T("referral_link_label"), DarkTheme.TextPrimary);
        linkLabel.Font = DarkTheme.HeaderFont;
        linkLabel.Margin = new Padding(0, 0, 0, 4);

        _linkBox = new TextBox
        {
            ReadOnly = true,
            TabStop = false,
            Width = 300,
            Margin = new Padding(0, 4, 8, 0),
            BackColor = DarkTheme.SurfaceElevated,
            ForeColor = DarkTheme.TextPrimary,
        };
        _copy = new Button { AutoSize = true, Height = 30, Text = Lang.T("referral_copy") };
        DarkTheme.StyleButton(_copy, DarkTheme.ButtonKind.Primary);
        _copy.Click += (_, _) => CopyLink();

        var linkRow = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Margin = new Padding(0, 0, 0, 8),
            BackColor = Color.Transparent,
        };
        linkRow.Controls.Add(_linkBox);
        linkRow.Controls.Add(_copy);

        _missing = MakeLabel(Lang.T("referral_missing_id"), DarkTheme.Warning);
        _missing.Margin = new Padding(0, 0, 0, 8);

        _counter = MakeLabel("", DarkTheme.TextPrimary);
        _counter.Margin = new Padding(0, 4, 0, 4);
        _status = MakeLabel("", DarkTheme.TextMuted);
        _status.Margin = new Padding(0, 0, 0, 12);

        var close = new Button { AutoSize = true, Height = 30, Text = Lang.T("referral_close") };
        DarkTheme.StyleButton(close, DarkTheme.ButtonKind.Secondary);
        close.Click += (_, _) => Close();

        var column = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            Padding = new Padding(20, 16, 20, 12),
            BackColor = DarkTheme.Background,
        };
        column.Controls.Add(intro);
        column.Controls.Add(linkLabel);
        column.Controls.Add(linkRow);
        column.Controls.Add(_missing);
        column.Controls.Add(_counter);
        column.Controls.Add(_status);
        column.Controls.Add(close);

        ContentPanel.Controls.Add(column);
        DarkTheme.ApplyRecursive(ContentPanel.Controls);

        var supportId = UserLicenseStore.LoadProfile().SupportId?.Trim();
        ShowLink(string.IsNullOrEmpty(supportId) ? null : "https://garrira.example/?ref=" + supportId);
        ShowStatus();
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Asked once the window has a handle, so the answer always has a window to go to.
        LoadStatus();
    }

    private static Label MakeLabel(string text, Color color) => new()
    {
        AutoSize = true,
        MaximumSize = new Size(WrapWidth, 0),
        ForeColor = color,
        BackColor = Color.Transparent,
        Text = text,
    };

    /// <summary>Without a link the box and button give way to the "start online" hint.</summary>
    private void ShowLink(string? link)
    {
        _link = link;
        _linkBox.Text = link ?? "";
        _linkBox.Parent!.Visible = link != null;
        _missing.Visible = link == null;
    }

    /// <summary>
    /// Same reading as the settings page: a missing "required" count means 2; granted, then
    /// banked, then shared decide the line under the counter.
    /// </summary>
    private void ShowStatus()
    {
        var status = _serverStatus;
        var required = status?.Required is > 0 ? status.Required : 2;
        var qualified = status?.Qualified ?? _config.Referral.LastSeenQualified;
        _counter.Text = string.Format(Lang.T("referral_counter"), Math.Max(0, qualified), required);

        if (status?.RewardGranted == true || _config.Referral.RewardCelebrated)
            _status.Text = Lang.T("referral_granted");
        else if (status?.RewardBanked == true)
            _status.Text = Lang.T("referral_banked");
        else if (_config.Referral.LinkCopied || qualified > 0)
            _status.Text = Lang.T("referral_shared");
        else
            _status.Text = "";
        _status.Visible = _status.Text.Length > 0;
    }

    /// <summary>
    /// Asks the server off the UI thread; without an answer the window keeps what it shows. A
    /// closed window drops the answer.
    /// </summary>
    private void LoadStatus()
    {
        var config = _config;
        Task.Run(() =>
        {
            if (!EntitlementClient.TryGetReferralMe(config, out var status) || status == null)
                return;
            if (IsDisposed || !IsHandleCreated)
                return;
            try
            {
                BeginInvoke(new Action(() =>
                {
                    if (!string.IsNullOrWhiteSpace(status.Link))
                        ShowLink(status.Link!.Trim());
                    _serverStatus = status;
                    ShowStatus();
                }));
            }
            catch (ObjectDisposedException)
            {
            }
        });
    }

    private void CopyLink()
    {
        if (_link == null)
            return;
        try
        {
            Clipboard.SetText(_link);
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Referral link copy failed: " + ex.Message);
            return;
        }

        _copy.Text = Lang.T("referral_copied");
        _config.Referral.LinkCopied = true;
        try
        {
            _configService.Save(_config);
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Saving LinkCopied failed: " + ex.Message);
        }

        ShowStatus();
    }
}
