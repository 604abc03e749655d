using SELVILOR.App.Config;
using SELVILOR.App.Localization;
using SELVILOR.App.Services;

namespace SELVILOR.App.UI;

/// <summary>
/// Subscribe: pick a plan, pay in the browser (the server's hosted checkout), then verify, which
/// syncs the subscription from the server. OK only after the server confirmed a paid subscription,
/// or after an existing licence was moved here (MovedExistingLicense). Two panes of one card:
/// the plans, then the wait for payment.
/// </summary>
public sealed class SubscribePlanForm : DarkCardForm
{
    private const int ContentWidth = 440;

    private readonly AppConfig _config;
    private readonly Panel _plansPanel;
    private readonly Panel _waitingPanel;
    private readonly Label _status;
    private readonly Button _monthly;
    private readonly Button _yearly;
    private readonly Button _verifyFromPlans;
    private readonly Button _existing;
    private readonly Button _verify;
    private readonly Button _reopen;
    private readonly Button _back;
    private readonly Button _cancel;

    /// <summary>The plan of the last checkout opened, for "open checkout again".</summary>
    private string _plan = "monthly";
    private bool _busy;
    private bool _closed;

    /// <summary>True when the form closed OK because an existing licence was moved here.</summary>
    public bool MovedExistingLicense { get; private set; }

    /// <param name="introLocked">The licence has lapsed: the intro says so.</param>
    public SubscribePlanForm(AppConfig config, bool introLocked)
    {
        _config = config;
        CardTitle = Lang.T("subscribe_plan_title");
        Width = 520;
        Height = 470;

        // A fixed two-line area above the buttons, so a long reason wraps instead of moving the
        // panes.
        _status = new Label
        {
            AutoSize = false,
            Height = 44,
            ForeColor = DarkTheme.Danger,
            BackColor = Color.Transparent,
            Dock = DockStyle.Bottom,
            Padding = new Padding(20, 0, 20, 4),
        };

        _monthly = CreateAction(Lang.T("subscribe_plan_monthly"), DarkTheme.ButtonKind.Primary);
        _monthly.Click += (_, _) => OpenCheckout("monthly");
        _yearly = CreateAction(Lang.T("subscribe_plan_yearly"), DarkTheme.ButtonKind.Primary);
        _yearly.Click += (_, _) => OpenCheckout("yearly");
        // Someone who paid earlier (or in another window) verifies without a new checkout.
        _verifyFromPlans = CreateAction(Lang.T("subscribe_plan_verify"), DarkTheme.ButtonKind.Secondary);
        _verifyFromPlans.Click += (_, _) => Verify();
        _existing = CreateAction(Lang.T("move_button"), DarkTheme.ButtonKind.Secondary);
        _existing.Click += (_, _) => OpenExisting();
        _plansPanel = BuildStep(
            Lang.T(introLocked ? "subscribe_plan_intro_expired" : "subscribe_plan_intro"),
            _monthly, _yearly, _verifyFromPlans, _existing);

        _verify = CreateAction(Lang.T("subscribe_plan_verify"), DarkTheme.ButtonKind.Primary);
        _verify.Click += (_, _) => Verify();
        _reopen = CreateAction(Lang.T("subscribe_reopen_checkout"), DarkTheme.ButtonKind.Secondary);
        _reopen.Click += (_, _) => OpenCheckout(_plan);
        _back = CreateAction(Lang.T("subscribe_back_to_plans"), DarkTheme.ButtonKind.Secondary);
        _back.Click += (_, _) => ShowStep(_plansPanel);
        _waitingPanel = BuildStep(
            Lang.T("subscribe_waiting_intro") + "\n\n" + Lang.T("subscribe_waiting_hint"),
            _verify, _reopen, _back);

        Panel stepHost = new()
        {
            Dock = DockStyle.Fill,
            BackColor = DarkTheme.Background,
        };
        stepHost.Controls.Add(_plansPanel);
        stepHost.Controls.Add(_waitingPanel);

        FlowLayoutPanel actions = new()
        {
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.RightToLeft,
            Height = 56,
            Padding = new Padding(16, 12, 20, 16),
            BackColor = DarkTheme.Background,
        };
        _cancel = new Button
        {
            Text = Lang.T("dialog_cancel"),
            DialogResult = DialogResult.Cancel,
            Width = 112,
            Height = 32,
        };
        DarkTheme.StyleButton(_cancel, DarkTheme.ButtonKind.Secondary);
        actions.Controls.Add(_cancel);

        ContentPanel.Controls.Add(stepHost);
        ContentPanel.Controls.Add(_status);
        ContentPanel.Controls.Add(actions);
        // Hidden while no support ID is stored.
        ContentPanel.Controls.Add(new SupportIdFooter());
        CancelButton = _cancel;
        DemandsForeground = true;

        ShowStep(_plansPanel);
    }

    protected override void OnActivated(EventArgs e)
    {
        base.OnActivated(e);
        // Coming back from the browser while waiting checks the payment by itself.
        if (_waitingPanel.Visible && !_busy)
            Verify();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // A sync that finishes after the close would store a plan nobody sees.
        if (_busy)
            e.Cancel = true;
        base.OnFormClosing(e);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _closed = true;
        base.OnFormClosed(e);
    }

    private static Button CreateAction(string text, DarkTheme.ButtonKind kind) =>
        ExistingSubscriptionForm.CreateAction(text, kind);

    /// <summary>One pane: the intro label, then its actions, top to bottom.</summary>
    private static Panel BuildStep(string intro, params Button[] actions)
    {
        Panel host = new()
        {
            Dock = DockStyle.Fill,
            BackColor = DarkTheme.Background,
            Padding = new Padding(20, 16, 20, 0),
            Visible = false,
        };
        TableLayoutPanel table = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = actions.Length + 2,
            BackColor = DarkTheme.Background,
        };
        for (int i = 0; i < actions.Length + 1; i++)
        {
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        }
        table.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        table.Controls.Add(new Label
        {
            AutoSize = true,
            MaximumSize = new Size(ContentWidth, 0),
            Margin = new Padding(0, 0, 0, 12),
            Font = DarkTheme.HelpFont,
            ForeColor = DarkTheme.TextPrimary,
            BackColor = Color.Transparent,
            Text = intro,
        }, 0, 0);
        for (int i = 0; i < actions.Length; i++)
        {
            table.Controls.Add(actions[i], 0, i + 1);
        }
        host.Controls.Add(table);
        return host;
    }

    private void ShowStep(Panel step)
    {
        _plansPanel.Visible = step == _plansPanel;
        _waitingPanel.Visible = step == _waitingPanel;
        step.BringToFront();
        AcceptButton = step == _waitingPanel ? _verify : null;
        ShowStatus(null, isError: false);
    }

    private void ShowStatus(string? text, bool isError)
    {
        _status.ForeColor = isError ? DarkTheme.Danger : DarkTheme.TextMuted;
        _status.Text = text ?? "";
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        foreach (var button in new[] { _monthly, _yearly, _verifyFromPlans, _existing, _verify, _reopen, _back, _cancel })
            button.Enabled = !busy;
    }

    /// <summary>
    /// Asks the server for a checkout of the plan and opens it in the browser; the wait pane
    /// follows. async void because it is a click handler; _busy drops repeated clicks.
    /// </summary>
    private async void OpenCheckout(string plan)
    {
        if (_busy)
            return;
        SetBusy(true);
        ShowStatus(null, isError: false);
        var config = _config;
        string? error;
        try
        {
            error = await Task.Run(() => BillingClient.TryOpenCheckout(config, plan, out var key) ? null : key ?? "subscribe_checkout_failed");
        }
        catch (Exception ex)
        {
            // Opening the browser can fail too (no default browser).
            AppLogger.Warn("Checkout failed: " + ex.Message);
            error = "subscribe_checkout_failed";
        }
        if (_closed || IsDisposed)
            return;
        SetBusy(false);
        if (error is not null)
        {
            ShowStatus(Lang.T(error), isError: true);
            return;
        }
        _plan = plan;
        ShowStep(_waitingPanel);
        ShowStatus(Lang.T("subscribe_checkout_opened"), isError: false);
    }

    /// <summary>Syncs the subscription; OK closes the form, otherwise the server's reason shows.</summary>
    private async void Verify()
    {
        if (_busy)
            return;
        SetBusy(true);
        ShowStatus(Lang.T("subscribe_verifying"), isError: false);
        var config = _config;
        string? error;
        try
        {
            error = await Task.Run(() => BillingClient.TrySyncSubscription(config, out var key) ? null : key ?? "subscribe_sync_failed");
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Subscription sync failed: " + ex.Message);
            error = "subscribe_sync_failed";
        }
        if (_closed || IsDisposed)
            return;
        SetBusy(false);
        if (error is not null)
        {
            ShowStatus(Lang.T(error), isError: true);
            return;
        }
        AppLogger.Info("Subscription verified with the server.");
        DialogResult = DialogResult.OK;
        Close();
    }

    private void OpenExisting()
    {
        using var dlg = new ExistingSubscriptionForm(_config);
        if (dlg.ShowDialog(this) != DialogResult.OK)
            return;
        MovedExistingLicense = true;
        DialogResult = DialogResult.OK;
        Close();
    }
}
