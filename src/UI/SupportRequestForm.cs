/*
 * Modal dialog that collects a bug report or feature request: a description, a contact e-mail and
 * up to six attachments, which are sent through SupportClient on a worker thread. The type string
 * is reduced to "bug" or "feature". Bug reports limit the file picker to images and need at least
 * one image before they can be sent. Picked files are read fully into _attachments, and
 * RenderChips rebuilds one removable chip per entry after every change. SubmitAsync validates the
 * input, sends a snapshot of the attachments and then either locks the form on success or
 * re-enables it on failure.
 */
using System.Collections.Generic;
using System.Net.Mail;
using System.Threading.Tasks;
using System.Windows.Forms;
using SELVILOR.App.Config;
using SELVILOR.App.Services;
using SELVILOR.App.Localization;

namespace SELVILOR.App.UI;

/// <summary>
/// Modal form for bug reports and feature requests.
/// Bundles the free-text body with optional image / file attachments and
/// submits them through <see cref="SupportClient"/>.
/// </summary>
public sealed class SupportRequestForm : DarkCardForm
{
    private readonly AppConfig _config;
    private readonly string _type;
    private readonly bool _isBug;

    private readonly TextBox _descBox;
    private readonly TextBox _emailBox;
    private readonly FlowLayoutPanel _chips;
    private readonly Label _statusLabel;
    private readonly Button _sendBtn;
    private readonly Button _cancelBtn;
    private readonly Button _addBtn;
    private bool _submitted;
    /// <summary>
    /// Holds the attachments in the order they were added, with their bytes already in memory. File
    /// names are unique here regardless of case.
    /// </summary>
    private readonly List<SupportAttachment> _attachments = [];
    private readonly ToolTip _toolTip = new();

    public SupportRequestForm(AppConfig config, string type)
    {
        _config = config;
        // Any value other than "feature" in any letter case, null included, is treated as a bug
        // report.
        _type = string.Equals(type, "feature", StringComparison.OrdinalIgnoreCase) ? "feature" : "bug";
        _isBug = _type == "bug";
        CardTitle = Lang.T(_isBug ? "support_bug_title" : "support_feature_title");
        // The tooltip is no component of the form, so it is released with it.
        Disposed += (_, _) => _toolTip.Dispose();
        StartPosition = FormStartPosition.CenterParent;
        Width = 560;
        Height = 620;

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 9,
            Padding = new Padding(20, 14, 20, 8),
            BackColor = DarkTheme.Background,
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        for (var i = 0; i < 9; i++) layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // The description box's row takes all remaining height, so only it grows with the form.
        // The other eight rows size to their content.
        layout.RowStyles[2] = new RowStyle(SizeType.Percent, 100f);

        var intro = MakeMuted(Lang.T(_isBug ? "support_bug_intro" : "support_feature_intro"), 500);
        intro.Margin = new Padding(0, 0, 0, 10);

        var descLabel = MakeFieldLabel(Lang.T("support_desc_label"));
        _descBox = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ScrollBars = ScrollBars.Vertical,
            MaxLength = 8000,
            Margin = new Padding(0, 0, 0, 10),
            PlaceholderText = Lang.T(_isBug ? "support_desc_hint_bug" : "support_desc_hint_feature"),
        };

        var emailLabel = MakeFieldLabel(Lang.T("support_email_label"));
        _emailBox = new TextBox
        {
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 0, 0, 10),
            Text = SupportContact.LoadEmail() ?? "",
            PlaceholderText = "you@example.com",
        };

        var attachLabel = MakeFieldLabel(Lang.T(_isBug ? "support_attach_label_bug" : "support_attach_label_feature"));
        _addBtn = new Button
        {
            AutoSize = true,
            Height = 30,
            Margin = new Padding(0, 0, 0, 6),
            Text = Lang.T("support_attach_add"),
        };
        DarkTheme.StyleButton(_addBtn, DarkTheme.ButtonKind.Secondary);
        _addBtn.Click += (_, _) => PickAttachments();

        var addBtnFlow = new FlowLayoutPanel
        {
            AutoSize = true,
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Margin = new Padding(0),
            BackColor = Color.Transparent,
        };
        addBtnFlow.Controls.Add(_addBtn);

        _chips = new FlowLayoutPanel
        {
            AutoSize = true,
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true,
            Margin = new Padding(0, 0, 0, 8),
            BackColor = Color.Transparent,
        };

        var metaNote = MakeMuted(Lang.T("support_meta_note"), 500);
        metaNote.Font = new Font(DarkTheme.UiFont.FontFamily, 8.5f);

        layout.Controls.Add(intro, 0, 0);
        layout.Controls.Add(descLabel, 0, 1);
        layout.Controls.Add(_descBox, 0, 2);
        layout.Controls.Add(emailLabel, 0, 3);
        layout.Controls.Add(_emailBox, 0, 4);
        layout.Controls.Add(attachLabel, 0, 5);
        layout.Controls.Add(addBtnFlow, 0, 6);
        layout.Controls.Add(_chips, 0, 7);
        layout.Controls.Add(metaNote, 0, 8);

        // One label serves errors, progress and success. SetStatus sets both its text and its
        // colour.
        _statusLabel = new Label
        {
            Dock = DockStyle.Bottom,
            Height = 26,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(20, 0, 20, 0),
            ForeColor = DarkTheme.Danger,
            BackColor = DarkTheme.Background,
            Text = "",
        };

        // With RightToLeft flow, Send, which is added first, sits at the right edge and Cancel
        // sits to its left.
        var buttonRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 52,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(0, 10, 16, 10),
            BackColor = DarkTheme.Background,
        };
        _sendBtn = new Button
        {
            AutoSize = true,
            Height = 32,
            Text = Lang.T("support_send"),
        };
        _cancelBtn = new Button
        {
            AutoSize = true,
            Height = 32,
            Text = Lang.T("support_cancel"),
        };
        DarkTheme.StyleButton(_sendBtn, DarkTheme.ButtonKind.Primary);
        DarkTheme.StyleButton(_cancelBtn, DarkTheme.ButtonKind.Secondary);

        _sendBtn.Click += async (_, _) => await SubmitAsync();
        _cancelBtn.Click += (_, _) => Close();

        buttonRow.Controls.Add(_sendBtn);
        buttonRow.Controls.Add(_cancelBtn);

        ContentPanel.Controls.Add(layout);
        ContentPanel.Controls.Add(_statusLabel);
        ContentPanel.Controls.Add(buttonRow);

        // Theming runs after every static control is in place so it reaches all nested controls.
        // Chips are created later and styled individually in RenderChips.
        DarkTheme.ApplyRecursive(ContentPanel.Controls);
        RenderChips();
    }

    private static Label MakeFieldLabel(string text)
    {
        return new Label
        {
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 3),
            Font = DarkTheme.HeaderFont,
            ForeColor = DarkTheme.TextPrimary,
            BackColor = Color.Transparent,
            Text = text,
        };
    }

    private static Label MakeMuted(string text, int maxWidth)
    {
        return new Label
        {
            AutoSize = true,
            MaximumSize = new Size(maxWidth, 0),
            ForeColor = DarkTheme.TextMuted,
            BackColor = Color.Transparent,
            Text = text,
        };
    }

    private void PickAttachments()
    {
        using var dlg = new OpenFileDialog
        {
            Multiselect = true,
            Title = Lang.T("support_attach_add"),
            Filter = _isBug
                ? Lang.T("support_filter_images") + "|*.png;*.jpg;*.jpeg;*.gif;*.webp;*.bmp"
                : Lang.T("support_filter_images") + "|*.png;*.jpg;*.jpeg;*.gif;*.webp;*.bmp|" + Lang.T("support_filter_all") + "|*.*",
        };
        // Cancelling the picker leaves the attachment list unchanged.
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        foreach (var file in dlg.FileNames)
        {
            TryAddAttachment(file);
        }
        // Chips are rebuilt once, after all selected files have been processed.
        RenderChips();
    }

    private void TryAddAttachment(string path)
    {
        // Caps the list at six. In a multi-file pick, the files that fit are kept and each extra
        // file sets the error again and is skipped.
        if (_attachments.Count >= 6)
        {
            SetStatus(Lang.T("support_error_too_many"), true);
            return;
        }
        try
        {
            var info = new FileInfo(path);
            // The size is checked before reading, so a 12,000,000-byte file is rejected without
            // being loaded; exactly 10,000,000 bytes is still accepted.
            if (info.Length > 10_000_000)
            {
                SetStatus(Lang.T("support_error_attachment_large"), true);
                return;
            }
            var name = Path.GetFileName(path);
            // A second file with the same name, ignoring case, is skipped silently even if it
            // comes from another folder: with C:\a\shot.png already added, D:\b\Shot.PNG is
            // ignored.
            if (_attachments.Any(a => string.Equals(a.FileName, name, StringComparison.OrdinalIgnoreCase))) return;
            // The file is read now, so later changes to it on disk are not sent.
            var bytes = File.ReadAllBytes(path);
            var isImage = IsImageExtension(name);
            // Image files are tagged "screenshot" and all others "attachment". That tag travels
            // with the attachment to SupportClient.
            _attachments.Add(new SupportAttachment(name, GuessContentType(name), bytes, isImage ? "screenshot" : "attachment"));
            // A successful add clears any earlier error message.
            SetStatus("", false);
        }
        catch
        {
            // Any failure while reading the file info or bytes shows the generic send-failed
            // message.
            SetStatus(Lang.T("support_send_failed"), true);
        }
    }

    private void RenderChips()
    {
        _chips.Controls.Clear();
        // Each chip's click handler captures its own attachment, removes that exact object from
        // the list and rebuilds the chip row.
        foreach (var att in _attachments.ToArray())
        {
            var chip = new Button
            {
                AutoSize = true,
                Height = 26,
                Margin = new Padding(0, 0, 6, 6),
                Text = att.FileName + "   x",
            };
            DarkTheme.StyleButton(chip, DarkTheme.ButtonKind.Secondary);
            _toolTip.SetToolTip(chip, Lang.T("support_attach_remove"));
            chip.Click += (_, _) =>
            {
                _attachments.Remove(att);
                RenderChips();
            };
            _chips.Controls.Add(chip);
        }
    }

    private async Task SubmitAsync()
    {
        // After a successful send, further calls are ignored.
        if (_submitted) return;
        var body = _descBox.Text?.Trim() ?? "";
        var email = _emailBox.Text?.Trim() ?? "";

        if (body.Length == 0)
        {
            SetStatus(Lang.T("support_error_body"), true);
            _descBox.Focus();
            return;
        }
        if (!IsValidEmail(email))
        {
            SetStatus(Lang.T("support_error_email"), true);
            _emailBox.Focus();
            return;
        }
        // For a bug report, at least one attachment must have an image extension. Feature requests
        // skip this check.
        if (_isBug && !_attachments.Any(a => IsImageExtension(a.FileName)))
        {
            SetStatus(Lang.T("support_error_screenshot"), true);
            return;
        }

        // Disabling Send and Add while the request runs stops a double submit, and the request
        // sends a copy of the attachment list, so removing a chip meanwhile does not change it
        // mid-send.
        _sendBtn.Enabled = false;
        _addBtn.Enabled = false;
        SetStatus(Lang.T("support_sending"), false);
        var attachments = _attachments.ToList();

        // The ticket is sent on the thread pool so the dialog stays responsive. The result and the
        // error key come back as a tuple, and after the await the code continues on the UI thread,
        // where the controls can be updated.
        var (ok, failureKey) = await Task.Run(() =>
        {
            var success = SupportClient.TrySubmitTicket(_config, _type, email, body, attachments, out var errorKey);
            return (success, errorKey);
        });

        if (!ok)
        {
            _sendBtn.Enabled = true;
            _addBtn.Enabled = true;
            // Uses the key returned by the client, or the generic failure text when none is given.
            SetStatus(Lang.T(failureKey ?? "support_send_failed"), true);
            return;
        }

        // The e-mail is saved only after a successful send. The fields are then locked, Send and
        // Add are hidden, and Cancel becomes a Close button.
        _submitted = true;
        SupportContact.SaveEmail(email);
        _descBox.Enabled = false;
        _emailBox.Enabled = false;
        _addBtn.Visible = false;
        _sendBtn.Visible = false;
        _cancelBtn.Text = Lang.T("support_close");
        SetStatus(Lang.T("support_success"), false, true);
    }

    private void SetStatus(string text, bool isError, bool success = false)
    {
        _statusLabel.Text = text;
        // Success colour wins over error colour, which wins over the muted default.
        _statusLabel.ForeColor = success ? DarkTheme.Success : isError ? DarkTheme.Danger : DarkTheme.TextMuted;
    }

    private static bool IsValidEmail(string email)
    {
        // Empty or whitespace-only input and anything longer than 254 characters are rejected
        // before the address is parsed.
        if (string.IsNullOrWhiteSpace(email) || email.Length > 254) return false;
        // Accepts whatever MailAddress can parse.
        return MailAddress.TryCreate(email, out _);
    }

    private static bool IsImageExtension(string fileName)
    {
        // The extension is lower-cased so "SHOT.PNG" counts as an image. A name without an
        // extension yields "" and is not an image.
        var ext = Path.GetExtension(fileName).ToLowerInvariant();
        return ext is ".png" or ".jpg" or ".jpeg" or ".gif" or ".webp" or ".bmp";
    }

    private static string GuessContentType(string fileName)
    {
        var ext = Path.GetExtension(fileName).ToLowerInvariant();
        // Maps known extensions to MIME types. Anything not listed, such as ".zip", is sent as
        // application/octet-stream.
        return ext switch
        {
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            ".bmp" => "image/bmp",
            ".pdf" => "application/pdf",
            ".txt" or ".log" => "text/plain",
            _ => "application/octet-stream"
        };
    }

    public static void Show(IWin32Window? owner, AppConfig config, string type)
    {
        // Disposing the form after the dialog closes also raises Disposed, which releases the
        // tooltip.
        using var form = new SupportRequestForm(config, type);
        form.ShowDialog(owner);
    }
}
