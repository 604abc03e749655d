/*
 * A modal dialog lets the user rate the app with one to five stars and a written review, then
 * sends the rating through EntitlementClient. At construction it locks all input if the local
 * config already records a submission, and also if the license profile plan is "trial". It then
 * asks the server for the review status on a background task. Submitting validates the input
 * locally, sends it on another background task, and handles the reply in FinishSubmit. A success
 * records the submission in both the in-memory and the saved config. A failure maps the server's
 * error code to a message and re-enables Submit. Both background tasks return to the UI thread
 * through BeginInvoke and stop if the form is already disposed or has no handle.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using SELVILOR.App.Config;
using SELVILOR.App.Localization;
using SELVILOR.App.Services;

namespace SELVILOR.App.UI;

internal sealed class RatingForm : DarkCardForm
{
    private readonly AppConfig _config;
    private readonly ConfigService _configService;
    private readonly Label _intro;
    private readonly Label _legal;
    private readonly Label _starsLabel;
    private readonly FlowLayoutPanel _starsRow;
    private readonly Label _bodyLabel;
    private readonly TextBox _body;
    private readonly Label _status;
    private readonly Button _submit;
    private readonly Button _close;
    /// <summary>
    /// Zero means no star has been picked yet; SetStars sets it to a value from 1 to 5.
    /// </summary>
    private int _stars;
    /// <summary>
    /// Button index i stands for a rating of i + 1.
    /// </summary>
    private readonly Button[] _starButtons = new Button[5];

    public RatingForm(AppConfig config, ConfigService configService)
    {
        _config = config;
        _configService = configService;
        CardTitle = Lang.T("rating_title");
        MinimumSize = new Size(440, 420);
        Size = new Size(500, 500);

        _intro = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(440, 0),
            ForeColor = DarkTheme.TextPrimary,
            BackColor = Color.Transparent,
            Padding = new Padding(0, 0, 0, 8),
        };

        _legal = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(440, 0),
            ForeColor = DarkTheme.TextMuted,
            BackColor = Color.Transparent,
            Padding = new Padding(0, 0, 0, 8),
        };

        _starsLabel = new Label { AutoSize = true, ForeColor = DarkTheme.TextMuted, BackColor = Color.Transparent };
        _starsRow = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            BackColor = Color.Transparent,
            Padding = new Padding(0, 0, 0, 8),
        };
        for (var i = 0; i < 5; i++)
        {
            // A for loop shares one variable across iterations, so the copy gives each click
            // handler its own rating; without it every handler would read i after the loop, which
            // is 5, and pass 6 to SetStars.
            var value = i + 1;
            var btn = new Button
            {
                Text = "★",
                Width = 40,
                Height = 36,
                Tag = value,
            };
            DarkTheme.StyleButton(btn, DarkTheme.ButtonKind.Secondary);
            btn.Click += (_, _) => SetStars(value);
            _starButtons[i] = btn;
            _starsRow.Controls.Add(btn);
        }

        _bodyLabel = new Label { AutoSize = true, ForeColor = DarkTheme.TextMuted, BackColor = Color.Transparent };
        _body = new TextBox { Multiline = true, Width = 430, Height = 110, ScrollBars = ScrollBars.Vertical };

        _status = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(440, 0),
            ForeColor = DarkTheme.TextMuted,
            BackColor = Color.Transparent,
            Padding = new Padding(0, 8, 0, 8),
        };

        // The buttons start without text, and ApplyLanguage fills it in together with the labels.
        _submit = new Button { AutoSize = true, Height = 32 };
        _submit.Click += (_, _) => Submit();
        DarkTheme.StyleButton(_submit, DarkTheme.ButtonKind.Primary);

        _close = new Button { AutoSize = true, Height = 28 };
        _close.Click += (_, _) => Close();
        DarkTheme.StyleButton(_close, DarkTheme.ButtonKind.Secondary);

        var buttons = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            BackColor = Color.Transparent,
        };
        buttons.Controls.Add(_submit);
        buttons.Controls.Add(_close);

        var column = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            Padding = new Padding(16),
            BackColor = DarkTheme.Background,
        };
        column.Controls.Add(_intro);
        column.Controls.Add(_starsLabel);
        column.Controls.Add(_starsRow);
        column.Controls.Add(_bodyLabel);
        column.Controls.Add(_body);
        column.Controls.Add(_status);
        column.Controls.Add(_legal);
        column.Controls.Add(buttons);

        ContentPanel.Controls.Add(column);
        DarkTheme.ApplyRecursive(ContentPanel.Controls);

        // The texts are filled in first, then LoadStatus may lock the inputs at once and starts
        // the server check.
        ApplyLanguage();
        LoadStatus();
    }

    public static void Show(IWin32Window owner, AppConfig config, ConfigService configService)
    {
        // The using block disposes the form once ShowDialog returns; a background task still
        // running checks IsDisposed before touching it.
        using var form = new RatingForm(config, configService);
        form.ShowDialog(owner);
    }

    private void ApplyLanguage()
    {
        CardTitle = Lang.T("rating_title");
        _intro.Text = Lang.T("rating_intro");
        _legal.Text = Lang.T("rating_legal");
        _starsLabel.Text = Lang.T("rating_stars");
        _bodyLabel.Text = Lang.T("rating_body");
        _submit.Text = Lang.T("rating_submit");
        _close.Text = Lang.T("rating_close");
    }

    /// <summary>
    /// For example, a value of 3 colours buttons 0 to 2 gold and buttons 3 and 4 muted. Only the
    /// colour and _stars change.
    /// </summary>
    private void SetStars(int value)
    {
        _stars = value;
        for (var i = 0; i < _starButtons.Length; i++)
        {
            var on = i < value;
            _starButtons[i].ForeColor = on ? Color.Gold : DarkTheme.TextMuted;
        }
    }

    /// <summary>
    /// A local Submitted flag ends here without contacting the server. A trial lock is applied at
    /// once, but the server check still runs and may replace it with the already-submitted message.
    /// A failed request or a null status leaves the form as it is.
    /// </summary>
    private void LoadStatus()
    {
        if (_config.Review.Submitted)
        {
            ShowAlready();
            return;
        }

        if (string.Equals(UserLicenseStore.LoadProfile().Plan, "trial", StringComparison.OrdinalIgnoreCase))
        {
            LockForTrial();
        }

        Task.Run(() =>
        {
            if (!EntitlementClient.TryGetReviewMe(_config, out var status) || status == null)
            {
                return;
            }
            // BeginInvoke needs a live handle. The catch covers the form closing between this
            // check and the call.
            if (IsDisposed || !IsHandleCreated)
            {
                return;
            }
            try
            {
                BeginInvoke(new Action(() => ApplyServerStatus(status)));
            }
            catch (ObjectDisposedException)
            {
            }
        });
    }

    /// <summary>
    /// An existing submission or a granted reward takes priority and is also saved locally. A
    /// CanRate value of true changes nothing, so it does not lift a trial lock set earlier.
    /// </summary>
    private void ApplyServerStatus(ReviewMeResponse status)
    {
        if (status.AlreadySubmitted || status.RewardGranted)
        {
            MarkSubmitted();
            ShowAlready();
            return;
        }
        if (!status.CanRate)
        {
            if (string.Equals(UserLicenseStore.LoadProfile().Plan, "trial", StringComparison.OrdinalIgnoreCase))
            {
                LockForTrial();
            }
            else
            {
                LockInputs(Lang.T("rating_not_paid"), DarkTheme.TextMuted);
            }
        }
    }

    private void LockForTrial() => LockInputs(Lang.T("rating_trial_locked"), DarkTheme.Warning);

    private void LockInputs(string statusText, Color statusColor)
    {
        _status.ForeColor = statusColor;
        _status.Text = statusText;
        _submit.Enabled = false;
        _body.Enabled = false;
        foreach (var btn in _starButtons)
        {
            btn.Enabled = false;
        }
    }

    /// <summary>
    /// After the in-memory config is updated, a fresh copy is loaded and only these two flags are
    /// set on it before saving, so the file keeps its other current values. Any load or save
    /// failure is ignored, and then only the in-memory flags change.
    /// </summary>
    private void MarkSubmitted()
    {
        _config.Review.Submitted = true;
        _config.Review.RewardCelebrated = true;
        try
        {
            var fresh = _configService.Load(createIfMissing: false);
            fresh.Review.Submitted = true;
            fresh.Review.RewardCelebrated = true;
            _configService.Save(fresh);
        }
        catch
        {
        }
    }

    private void ShowAlready() => LockInputs(Lang.T("rating_already"), DarkTheme.TextMuted);

    /// <summary>
    /// The rating is checked locally before sending: at least one star, and at least 30 characters
    /// of review text after trimming, so a 29-character text is rejected. Submit is disabled before
    /// the task starts, so a second click cannot send the review twice.
    /// </summary>
    private void Submit()
    {
        if (_stars < 1)
        {
            _status.Text = Lang.T("rating_need_stars");
            return;
        }

        var body = (_body.Text ?? "").Trim();
        if (body.Length < 30)
        {
            _status.Text = Lang.T("rating_need_body");
            return;
        }

        _submit.Enabled = false;
        _status.Text = Lang.T("rating_sending");
        // The rating is copied on the UI thread, so the background task sends the value chosen at
        // click time.
        var stars = _stars;
        Task.Run(() =>
        {
            var ok = EntitlementClient.TrySubmitReview(_config, stars, body, out var resp);
            if (IsDisposed || !IsHandleCreated)
            {
                return;
            }
            try
            {
                BeginInvoke(new Action(() => FinishSubmit(ok, resp)));
            }
            catch (ObjectDisposedException)
            {
            }
        });
    }

    /// <summary>
    /// Success needs both a true return from the client and Ok == true in the response. The review
    /// box becomes read-only rather than disabled, so the text stays readable. Any other outcome
    /// re-enables Submit; a null response or an unknown error code shows the generic failure text.
    /// </summary>
    private void FinishSubmit(bool ok, ReviewSubmitResponse? resp)
    {
        if (ok && resp?.Ok == true)
        {
            MarkSubmitted();
            _status.ForeColor = DarkTheme.TextPrimary;
            _status.Text = Lang.T("rating_thanks");
            _submit.Enabled = false;
            _body.ReadOnly = true;
            foreach (var btn in _starButtons)
            {
                btn.Enabled = false;
            }
            DarkDialog.Show(Lang.T("rating_thanks"), Lang.T("rating_celebrate_title"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        _submit.Enabled = true;
        var error = resp?.Error;
        _status.Text = error switch
        {
            "already_submitted" => Lang.T("rating_already"),
            "not_paid" => Lang.T("rating_not_paid"),
            "body_too_short" => Lang.T("rating_need_body"),
            "invalid_stars" => Lang.T("rating_need_stars"),
            _ => Lang.T("rating_failed"),
        };
    }
}
