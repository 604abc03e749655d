/*
 * Presents a mandatory license decision and reports it through DialogResult and Selected. The
 * trial button completes the form at once, while the subscribe and existing-subscription buttons
 * first run their own modal dialogs and leave this form open if those are dismissed. Cancel closes
 * with Abort and Back closes with Retry, so the caller must tell three results apart and read
 * Selected only after OK.
 */
using System.Drawing;
using System.Windows.Forms;
using SELVILOR.App.Config;
using SELVILOR.App.Localization;
using SELVILOR.App.Services;

namespace SELVILOR.App.UI;

/// <summary>
/// Mandatory-choice picker shown when trial has lapsed and no cached license exists. User must run a
/// trial, subscribe, enter a key, or quit the app.
/// </summary>
public sealed class LicenseChoiceForm : DarkCardForm
{
    /// <summary>
    /// Selected is set only in the same step that sets DialogResult to OK, so after an Abort
    /// (Cancel) or Retry (Back) it is still None.
    /// </summary>
    public enum Choice
    {
        None,
        Trial,
        Subscribe,
        ExistingSubscription,
    }

    public Choice Selected { get; private set; } = Choice.None;

    public LicenseChoiceForm(AppConfig config, bool trialAvailable = true, bool allowBack = true)
    {
        CardTitle = Lang.T("license_choice_title");
        Width = 500;
        // Without the trial button the card is 48 pixels shorter, since one 44-pixel button row
        // and its spacing are absent.
        Height = trialAvailable ? 348 : 300;

        var body = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(20, 16, 20, 12),
            ColumnCount = 1,
            RowCount = 5,
            BackColor = DarkTheme.Background,
        };
        body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // Rows 0 to 3 size to their content, and the last percent row takes the leftover height,
        // so the buttons stay packed under the intro instead of spreading out.
        body.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

        body.Controls.Add(new Label
        {
            AutoSize = true,
            MaximumSize = new Size(436, 0),
            Font = DarkTheme.HelpFont,
            Margin = new Padding(0, 0, 0, 4),
            ForeColor = DarkTheme.TextPrimary,
            BackColor = Color.Transparent,
            Text = Lang.T(trialAvailable ? "license_choice_intro" : "license_choice_intro_subscribe_only"),
        }, 0, 0);

        // y tracks the next free row. With a trial the buttons land in rows 1, 2 and 3; without
        // one, subscribe takes row 1, the existing button takes row 2, and row 3 stays empty.
        var y = 1;
        if (trialAvailable)
        {
            var trialButton = new Button
            {
                Text = Lang.T("license_choice_trial"),
                Width = 436,
                Height = 44,
                Padding = new Padding(16, 0, 16, 0),
                Margin = new Padding(0, 16, 0, 12),
                Anchor = AnchorStyles.Left,
            };
            DarkTheme.StyleButton(trialButton, DarkTheme.ButtonKind.Primary);
            trialButton.Click += (_, _) => { Selected = Choice.Trial; DialogResult = DialogResult.OK; Close(); };
            body.Controls.Add(trialButton, 0, y++);
        }

        // When there is no trial, subscribe becomes the first and primary button, so it takes the
        // 16-pixel top gap and the primary style the trial button would have had.
        var subscribeButton = new Button
        {
            Text = Lang.T("license_choice_subscribe"),
            Width = 436,
            Height = 44,
            Padding = new Padding(16, 0, 16, 0),
            Margin = new Padding(0, trialAvailable ? 0 : 16, 0, 12),
            Anchor = AnchorStyles.Left,
        };
        DarkTheme.StyleButton(subscribeButton, trialAvailable ? DarkTheme.ButtonKind.Secondary : DarkTheme.ButtonKind.Primary);
        subscribeButton.Click += (_, _) => OpenSubscribe(config);
        body.Controls.Add(subscribeButton, 0, y++);

        var existingButton = new Button
        {
            Text = Lang.T("move_button"),
            Width = 436,
            Height = 44,
            Padding = new Padding(16, 0, 16, 0),
            Margin = new Padding(0, 0, 0, 12),
            Anchor = AnchorStyles.Left,
        };
        DarkTheme.StyleButton(existingButton, DarkTheme.ButtonKind.Secondary);
        existingButton.Click += (_, _) => OpenExisting(config);
        body.Controls.Add(existingButton, 0, y);

        var footer = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.RightToLeft,
            Height = 56,
            Padding = new Padding(16, 12, 20, 16),
            BackColor = DarkTheme.Background,
        };
        // The footer flows right to left, so Cancel, added first, sits at the far right and Back,
        // when shown, sits to its left, with its 12-pixel right margin as the gap.
        var cancel = new Button
        {
            Text = Lang.T("license_prompt_cancel"),
            DialogResult = DialogResult.Abort,
            Width = 112,
            Height = 32,
        };
        DarkTheme.StyleButton(cancel, DarkTheme.ButtonKind.Secondary);
        footer.Controls.Add(cancel);
        if (allowBack)
        {
            var back = new Button
            {
                Text = Lang.T("wizard_back"),
                DialogResult = DialogResult.Retry,
                Width = 112,
                Height = 32,
                Margin = new Padding(0, 0, 12, 0),
            };
            DarkTheme.StyleButton(back, DarkTheme.ButtonKind.Secondary);
            footer.Controls.Add(back);
        }

        ContentPanel.Controls.Add(body);
        ContentPanel.Controls.Add(footer);

        // Pressing Esc clicks this button, so it ends the form with Abort just like a mouse click.
        CancelButton = cancel;
        DemandsForeground = true;
    }

    private void OpenSubscribe(AppConfig config)
    {
        using var dlg = new SubscribePlanForm(config, introLocked: false);
        // Dismissing the plan dialog returns here with this form still open, so the user can
        // choose again.
        if (dlg.ShowDialog() != DialogResult.OK) return;
        // A plan dialog that reports MovedExistingLicense is recorded as ExistingSubscription, the
        // same value the existing-subscription button produces.
        Selected = dlg.MovedExistingLicense ? Choice.ExistingSubscription : Choice.Subscribe;
        DialogResult = DialogResult.OK;
        Close();
    }

    private void OpenExisting(AppConfig config)
    {
        using var dlg = new ExistingSubscriptionForm(config);
        if (dlg.ShowDialog() == DialogResult.OK)
        {
            Selected = Choice.ExistingSubscription;
            DialogResult = DialogResult.OK;
            Close();
            return;
        }

        // A non-OK result with SubscriptionExpired set leads straight into the plan dialog, whose
        // own OK can still complete this form; any other non-OK result leaves this form open.
        if (dlg.SubscriptionExpired)
            OpenSubscribe(config);
    }
}
