/*
 * Collects a license key in one text box. When OK or Enter is pressed, it trims the text, rejects
 * a blank entry with an inline hint, then stores the key through UserLicenseStore and exposes it
 * as EnteredKey. Cancel or Esc closes the card with Cancel and leaves EnteredKey null.
 */
using System.Drawing;
using System.Windows.Forms;
using SELVILOR.App.Config;
using SELVILOR.App.Localization;
using SELVILOR.App.Services;

namespace SELVILOR.App.UI;

/// <summary>
/// Minimal card to collect a license key from the user. The key is saved on accept.
/// </summary>
public sealed class LicensePromptForm : DarkCardForm
{
    private readonly TextBox _keyBox;
    private readonly Label _hintLabel;

    /// <summary>
    /// Null until a non-blank key is accepted, and then it holds the trimmed text; for example, "
    /// abc  " becomes "abc".
    /// </summary>
    public string? EnteredKey { get; private set; }

    public LicensePromptForm()
    {
        CardTitle = Lang.T("license_prompt_title");
        Width = 460;
        Height = 276;

        var body = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(20, 16, 20, 12),
            ColumnCount = 1,
            RowCount = 3,
            BackColor = DarkTheme.Background,
        };
        body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        body.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

        body.Controls.Add(new Label
        {
            AutoSize = true,
            MaximumSize = new Size(412, 0),
            Font = DarkTheme.HelpFont,
            ForeColor = DarkTheme.TextPrimary,
            BackColor = Color.Transparent,
            Text = Lang.T("license_prompt_intro"),
        }, 0, 0);

        _keyBox = new TextBox
        {
            Width = 412,
            Dock = DockStyle.Top,
            Margin = new Padding(0, 16, 0, 12),
            Font = DarkTheme.HelpFont,
            BackColor = DarkTheme.Recessed,
            ForeColor = DarkTheme.TextPrimary,
            BorderStyle = BorderStyle.FixedSingle,
        };
        body.Controls.Add(_keyBox, 0, 1);

        // Hidden until a blank submit. It sits in the last, percent-sized row, so a message
        // wrapped at 412 pixels has room.
        _hintLabel = new Label
        {
            AutoSize = true,
            ForeColor = DarkTheme.Danger,
            BackColor = Color.Transparent,
            Visible = false,
            MaximumSize = new Size(412, 0),
        };
        body.Controls.Add(_hintLabel, 0, 2);

        var footer = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.RightToLeft,
            Height = 56,
            Padding = new Padding(16, 12, 20, 16),
            BackColor = DarkTheme.Background,
        };
        var cancel = new Button
        {
            Text = Lang.T("license_prompt_cancel"),
            DialogResult = DialogResult.Cancel,
            Width = 112,
            Height = 32,
            Margin = new Padding(8, 0, 0, 0),
        };
        var ok = new Button
        {
            Text = Lang.T("license_prompt_ok"),
            DialogResult = DialogResult.OK,
            Width = 112,
            Height = 32,
            Margin = new Padding(8, 0, 0, 0),
        };
        DarkTheme.StyleButton(ok, DarkTheme.ButtonKind.Primary);
        DarkTheme.StyleButton(cancel, DarkTheme.ButtonKind.Secondary);
        ok.Click += (_, _) => OnOk();
        // Right-to-left flow puts Cancel, added first, at the far right, with OK to its left.
        footer.Controls.Add(cancel);
        footer.Controls.Add(ok);

        ContentPanel.Controls.Add(body);
        ContentPanel.Controls.Add(footer);

        // Enter clicks OK, which runs the same validation as a mouse click.
        AcceptButton = ok;
        CancelButton = cancel;
        DemandsForeground = true;
    }

    private void OnOk()
    {
        var key = _keyBox.Text.Trim();
        // Trim has already removed surrounding whitespace, so this check catches empty and
        // whitespace-only input alike.
        if (string.IsNullOrWhiteSpace(key))
        {
            _hintLabel.Text = Lang.T("license_key_required");
            _hintLabel.Visible = true;
            // The OK button sets the form's DialogResult to OK before this Click handler runs.
            // Resetting it to None keeps the card open so the user can enter a key.
            DialogResult = DialogResult.None;
            return;
        }
        // On success DialogResult stays OK, so the card closes after the key has been saved.
        EnteredKey = key;
        // Persisting inside the card keeps entry atomic — caller just reads EnteredKey.
        UserLicenseStore.SaveKey(key);
    }
}
