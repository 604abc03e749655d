/*
 * Walks the customer through moving an existing license to this device, using three panes stacked
 * in one host where only one is visible at a time. RequestCode sends the email to
 * EntitlementClient on a worker thread and, on success, switches to the code pane. Complete sends
 * the email, the code and an optional chosen license id. It then closes with OK, shows the license
 * list, closes as expired or shows an error. The _busy flag, set by SetBusy around each request,
 * blocks re-entry, disables every button and refuses closing, while _closed stops a late reply
 * from touching a closed form.
 */
using SELVILOR.App.Config;
using SELVILOR.App.Localization;
using SELVILOR.App.Services;

namespace SELVILOR.App.UI;

/// <summary>
/// "I already have a license": move a license installed elsewhere to this device. The
/// steps are panes of one card: request a move code (emailed), type it, then either move
/// or pick which license when several were found.
/// </summary>
public sealed class ExistingSubscriptionForm : DarkCardForm
{
    /// <summary>
    /// Shared width for text boxes, buttons, the license list and the wrap limit of labels, so
    /// every pane's controls line up in one column.
    /// </summary>
    private const int ContentWidth = 440;

    /// <summary>
    /// Passed unchanged to every EntitlementClient call; each request copies it into a local before
    /// Task.Run.
    /// </summary>
    private readonly AppConfig _config;

    /// <summary>
    /// The three step panes; ShowStep keeps exactly one of them visible and points the Enter key at
    /// that pane's primary button.
    /// </summary>
    private readonly Panel _emailPanel;
    private readonly Panel _codePanel;
    private readonly Panel _listPanel;
    private readonly TextBox _email;
    private readonly TextBox _code;
    private readonly ListBox _licenses;
    private readonly Label _status;
    private readonly Button _requestCode;
    private readonly Button _submitCode;
    private readonly Button _newCode;
    private readonly Button _submitChoice;
    private readonly Button _cancel;

    /// <summary>
    /// True while a request runs on a worker thread; it makes RequestCode and Complete ignore
    /// repeat clicks and makes OnFormClosing refuse to close.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set once the close has gone through, so an await that resumes afterwards returns before
    /// touching controls or DialogResult.
    /// </summary>
    private bool _closed;

    /// <summary>True when the moved license had lapsed.</summary>
    public bool SubscriptionExpired { get; private set; }

    public ExistingSubscriptionForm(AppConfig config)
    {
        _config = config;
        CardTitle = Lang.T("move_title");
        Width = 520;
        Height = 420;

        // The status's height is set in ShowError (FitLabelHeight) rather than auto-sized.
        _status = new Label
        {
            MaximumSize = new Size(ContentWidth, 0),
            Margin = new Padding(0, 12, 0, 0),
            ForeColor = DarkTheme.Danger,
            BackColor = Color.Transparent,
            Dock = DockStyle.Top,
            Padding = new Padding(20, 0, 20, 8),
        };

        _email = CreateTextBox();
        _requestCode = CreateAction(Lang.T("move_request_code"), DarkTheme.ButtonKind.Primary);
        _requestCode.Click += (_, _) => RequestCode();
        _emailPanel = BuildStep(Lang.T("move_email_intro"), _email, _requestCode);

        _code = CreateTextBox();
        // At most six characters can be typed; the code is sent as typed, with no other check
        // before the request.
        _code.MaxLength = 6;
        _submitCode = CreateAction(Lang.T("move_submit"), DarkTheme.ButtonKind.Primary);
        // Null means no particular license is chosen; the license-choice pane calls Complete with
        // a SupportId instead.
        _submitCode.Click += (_, _) => Complete(null);
        _newCode = CreateAction(Lang.T("move_new_code"), DarkTheme.ButtonKind.Secondary);
        // Returning to the email pane lets a new code be requested; ShowStep also clears any error
        // text.
        _newCode.Click += (_, _) => ShowStep(_emailPanel);
        _codePanel = BuildStep(Lang.T("move_code_intro"), _code, _submitCode, _newCode);

        _licenses = new ListBox
        {
            Width = ContentWidth,
            Height = 110,
            Margin = new Padding(0, 12, 0, 12),
            BackColor = DarkTheme.Recessed,
            ForeColor = DarkTheme.TextPrimary,
            BorderStyle = BorderStyle.FixedSingle,
        };
        _submitChoice = CreateAction(Lang.T("move_submit"), DarkTheme.ButtonKind.Primary);
        _submitChoice.Click += (_, _) => SubmitChoice();
        _listPanel = BuildStep(Lang.T("move_choose_intro"), _licenses, _submitChoice);

        // All three panes fill this one host; ShowStep's visibility flags and BringToFront decide
        // which one is seen.
        Panel stepHost = new()
        {
            Dock = DockStyle.Fill,
            BackColor = DarkTheme.Background,
        };
        stepHost.Controls.Add(_emailPanel);
        stepHost.Controls.Add(_codePanel);
        stepHost.Controls.Add(_listPanel);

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
            Text = Lang.T("move_cancel"),
            DialogResult = DialogResult.Cancel,
            Width = 112,
            Height = 32,
        };
        DarkTheme.StyleButton(_cancel, DarkTheme.ButtonKind.Secondary);
        actions.Controls.Add(_cancel);

        // The fill host takes the space left between the top-docked status label and the bottom
        // action bar.
        ContentPanel.Controls.Add(stepHost);
        ContentPanel.Controls.Add(_status);
        ContentPanel.Controls.Add(actions);
        CancelButton = _cancel;
        DemandsForeground = true;

        ShowStep(_emailPanel);
    }

    /// <summary>
    /// Every close, whether by the Cancel button, Escape or the title bar, is refused while a
    /// request is in flight.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (_busy)
        {
            // Closing mid-request would leave a move outcome nobody applies.
            e.Cancel = true;
        }
        base.OnFormClosing(e);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // OnFormClosed runs only after a close was not cancelled, so this flag marks a real close
        // for the checks after each await.
        _closed = true;
        base.OnFormClosed(e);
    }

    private static TextBox CreateTextBox() => new()
    {
        Width = ContentWidth,
        Margin = new Padding(0, 12, 0, 12),
        Font = DarkTheme.HelpFont,
        BackColor = DarkTheme.Recessed,
        ForeColor = DarkTheme.TextPrimary,
        BorderStyle = BorderStyle.FixedSingle,
    };

    /// <summary>
    /// Builds the full-width, 40-pixel-high styled buttons used by every pane; internal, so other
    /// forms in the assembly can call it too.
    /// </summary>
    internal static Button CreateAction(string text, DarkTheme.ButtonKind kind)
    {
        Button button = new()
        {
            Text = text,
            Width = ContentWidth,
            Height = 40,
            Margin = new Padding(0, 0, 0, 8),
            Anchor = AnchorStyles.Left,
        };
        DarkTheme.StyleButton(button, kind);
        return button;
    }

    /// <summary>One pane of the wizard: intro label, the field, then its actions, top to
    /// bottom.</summary>
    private static Panel BuildStep(string intro, Control field, params Button[] actions)
    {
        // Each pane starts hidden; only ShowStep makes one visible.
        Panel host = new()
        {
            Dock = DockStyle.Fill,
            BackColor = DarkTheme.Background,
            Padding = new Padding(20, 16,
                                  20, 0),
            Visible = false,
        };
        // Rows are the intro, the field, one per action, then a last row that takes the leftover
        // height so the content sits at the top. For example, the code pane with two actions gets
        // 5 rows: four auto-sized and one at 100 percent.
        TableLayoutPanel table = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = actions.Length + 3,
            BackColor = DarkTheme.Background,
        };
        for (int i = 0; i < actions.Length + 2; i++)
        {
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        }
        table.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        table.Controls.Add(new Label
        {
            AutoSize = true,
            MaximumSize = new Size(ContentWidth, 0),
            Font = DarkTheme.HelpFont,
            ForeColor = DarkTheme.TextPrimary,
            BackColor = Color.Transparent,
            Text = intro,
        }, 0, 0);
        table.Controls.Add(field, 0, 1);
        for (int i = 0; i < actions.Length; i++)
        {
            table.Controls.Add(actions[i], 0, i + 2);
        }
        host.Controls.Add(table);
        return host;
    }

    /// <summary>
    /// Shows only the given pane, brings it to the front, makes its primary action the AcceptButton
    /// so Enter submits it, and clears the status message.
    /// </summary>
    private void ShowStep(Panel step)
    {
        _emailPanel.Visible = step == _emailPanel;
        _codePanel.Visible = step == _codePanel;
        _listPanel.Visible = step == _listPanel;
        step.BringToFront();
        // Any pane other than the email or code pane is the list pane, so Enter there submits the
        // chosen license.
        AcceptButton = step == _emailPanel ? _requestCode
            : step == _codePanel ? _submitCode
            : _submitChoice;
        ShowError(null);
    }

    /// <summary>
    /// Null clears the message; the label's height is then refitted to the new text at
    /// ContentWidth.
    /// </summary>
    private void ShowError(string? text)
    {
        _status.Text = text ?? "";
        FitLabelHeight(_status, ContentWidth);
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        _requestCode.Enabled = !busy;
        _submitCode.Enabled = !busy;
        _newCode.Enabled = !busy;
        _submitChoice.Enabled = !busy;
        // Cancel is disabled too, so during a request the form can only wait for the reply.
        _cancel.Enabled = !busy;
    }

    /// <summary>
    /// The email is read on the UI thread before Task.Run; the worker yields null on success or, on
    /// failure, the localization key TryRequestMoveCode gave in its out value.
    /// </summary>
    private async void RequestCode()
    {
        if (_busy)
        {
            return;
        }
        SetBusy(true);
        ShowError(null);
        string email = _email.Text;
        AppConfig config = _config;
        string? error;
        try
        {
            error = await Task.Run(() =>
                EntitlementClient.TryRequestMoveCode(config, email, out string key) ? null : key);
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Move code request failed: " + ex.Message);
            // Any thrown exception is logged and mapped to the generic network error key.
            error = "move_network";
        }
        // If the form closed or was disposed during the await, stop before touching any control.
        if (_closed || IsDisposed)
        {
            return;
        }
        SetBusy(false);
        if (error is not null)
        {
            ShowError(Lang.T(error));
            return;
        }
        // The code box is emptied on each new request so an older code is not resubmitted.
        _code.Text = "";
        ShowStep(_codePanel);
        _code.Focus();
    }

    private void SubmitChoice()
    {
        int index = _licenses.SelectedIndex;
        // The index is checked against _choices, which ShowChoices fills in list order; no
        // selection gives -1 and shows a prompt instead.
        if (index < 0 || index >= _choices.Count)
        {
            ShowError(Lang.T("move_choose_required"));
            return;
        }
        Complete(_choices[index].SupportId);
    }

    private async void Complete(string? supportId)
    {
        // Uses the same busy and closed guards as RequestCode. The email and code are read from
        // the text boxes even on the list pane, so a chosen license is sent with the code already
        // typed.
        if (_busy)
        {
            return;
        }
        SetBusy(true);
        ShowError(null);
        string email = _email.Text;
        string code = _code.Text;
        AppConfig config = _config;
        MoveOutcome outcome;
        try
        {
            outcome = await Task.Run(() =>
                EntitlementClient.CompleteMove(config, email, code, supportId));
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Move failed: " + ex.Message);
            // A thrown call becomes a failed outcome with the network key, no support id and no
            // licenses, so the switch below shows the generic message.
            outcome = new MoveOutcome(false, "move_network", null, Array.Empty<MoveLicenseChoice>(), false);
        }
        if (_closed || IsDisposed)
        {
            return;
        }
        SetBusy(false);
        if (outcome.Ok)
        {
            AppLogger.Info("License moved to this device by the customer.");
            // With Ok true, Moved false means the license was already on this device; both cases
            // end with OK.
            TopmostMessageBox.Show(Lang.T(outcome.Moved ? "move_done" : "move_already_here"),
                CardTitle, MessageBoxButtons.OK, MessageBoxIcon.Information,
                MessageBoxDefaultButton.Button1);
            DialogResult = DialogResult.OK;
            Close();
            return;
        }
        switch (outcome.ErrorKey)
        {
            // Several licenses matched, so the list is shown; choosing one calls Complete again
            // with that SupportId.
            case "move_choose":
                ShowChoices(outcome.Licenses);
                break;
            case "move_license_expired":
                TopmostMessageBox.Show(Lang.T("move_license_expired"),
                    CardTitle, MessageBoxButtons.OK, MessageBoxIcon.Information,
                    MessageBoxDefaultButton.Button1);
                // Expiry closes with Cancel but sets this flag, so callers can tell it apart from
                // a plain cancel.
                SubscriptionExpired = true;
                DialogResult = DialogResult.Cancel;
                Close();
                break;
            default:
                // A missing key falls back to the network message. A support id from the server is
                // appended: with id ABC the text is the error, a space, the support-id label, a
                // space, then ABC.
                string message = Lang.T(outcome.ErrorKey ?? "move_network");
                if (!string.IsNullOrWhiteSpace(outcome.SupportId))
                {
                    message += " " + Lang.T("subscribe_support_id") + " " + outcome.SupportId;
                }
                ShowError(message);
                break;
        }
    }

    /// <summary>
    /// Runs parallel to the list: item i describes _choices[i]. It starts empty, so SubmitChoice
    /// rejects any index before a list has been shown.
    /// </summary>
    private IReadOnlyList<MoveLicenseChoice> _choices = Array.Empty<MoveLicenseChoice>();

    private void ShowChoices(IReadOnlyList<MoveLicenseChoice> choices)
    {
        _choices = choices;
        _licenses.Items.Clear();
        foreach (MoveLicenseChoice choice in choices)
        {
            // Known plan names are localized; any other plan is shown as sent, and a null plan as
            // empty.
            string plan = choice.Plan switch
            {
                "monthly" => Lang.T("settings_plan_monthly"),
                "yearly" => Lang.T("settings_plan_yearly"),
                _ => choice.Plan ?? "",
            };
            // The expiry is shown only when present, converted from UTC to a local short date
            // after a middle dot.
            string expiry = choice.ExpiresAtUtc is { } at
                ? " · " + at.LocalDateTime.ToShortDateString()
                : "";
            _licenses.Items.Add(choice.SupportId + " · " + plan + expiry);
        }
        ShowStep(_listPanel);
    }
}
