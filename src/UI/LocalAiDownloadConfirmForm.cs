/*
 * Shows a confirmation dialog before a local AI download, with intro text and a Download and
 * Cancel button pair. When the hardware probe shows no working GPU path, it also shows a warning
 * and a checkbox card, and Download stays disabled until that box is ticked. The form can only
 * close once one of the buttons has set DialogResult. All visible texts are reloaded when the
 * language changes. The subscription to that static event is removed on disposal.
 */
using SELVILOR.App.Config;
using SELVILOR.App.Localization;
using SELVILOR.App.UI;

namespace SELVILOR.App.UI;

public sealed class LocalAiDownloadConfirmForm : DarkCardForm
{
    private const int GpuCardHeight = 88;

    private readonly Label _intro;
    private readonly Label _gpuWarning;
    private readonly Label? _gpuCardTitle;
    private readonly DarkCheckBox _gpuCheck;
    private readonly Button _download;
    private readonly bool _requiresGpuConfirm;

    public LocalAiDownloadConfirmForm(AppConfig config)
    {
        var hw = config.Engine.Hardware;
        // Confirmation is required only when both checks fail. If either the Whisper GPU probe
        // succeeded or a usable dedicated GPU is found, no GPU elements are built and Download is
        // enabled from the start.
        _requiresGpuConfirm = !hw.WhisperGpuProbeOk
            && !RuntimeProfileResolver.HasUsableDedicatedGpu(hw);

        CardTitle = Lang.T("local_ai_download_confirm_title");
        ShowCloseButton = false;
        Width = 540;
        // The extra 140 pixels make room for the warning label (44) and the GPU card host (96)
        // shown only in the confirm case.
        Height = _requiresGpuConfirm ? 380 : 240;
        MinimumSize = new Size(480, 236);
        TopMost = true;

        _intro = new Label
        {
            AutoSize = false,
            Dock = DockStyle.Top,
            Height = 104,
            Padding = new Padding(20, 16, 20, 8),
            Text = Lang.T("local_ai_download_confirm_intro"),
            ForeColor = DarkTheme.TextMuted,
            BackColor = Color.Transparent,
            Font = DarkTheme.HelpFont
        };

        _gpuWarning = new Label
        {
            AutoSize = false,
            Dock = DockStyle.Top,
            Height = 44,
            Padding = new Padding(20, 0, 20, 4),
            Text = Lang.T("local_ai_choice_gpu_warning"),
            ForeColor = DarkTheme.Warning,
            BackColor = Color.Transparent,
            Font = DarkTheme.HelpFont,
            Visible = _requiresGpuConfirm
        };

        _gpuCheck = new DarkCheckBox
        {
            AutoSize = false,
            Dock = DockStyle.Fill,
            Text = Lang.T("local_ai_choice_gpu_checkbox"),
            BackColor = DarkTheme.SurfaceElevated,
            TextAlign = ContentAlignment.MiddleLeft,
            Visible = _requiresGpuConfirm
        };
        // Each toggle re-evaluates whether Download may be clicked.
        _gpuCheck.CheckedChanged += (_, _) => UpdateDownloadButton();

        // Without confirmation, gpuCard stays null and _gpuCardTitle is never assigned.
        // OnLangChanged null-checks that title for this reason.
        Panel? gpuCard = null;
        if (_requiresGpuConfirm)
        {
            _gpuCardTitle = new Label
            {
                AutoSize = false,
                Dock = DockStyle.Top,
                Height = 28,
                Text = Lang.T("local_ai_choice_gpu_card_title"),
                ForeColor = DarkTheme.TextPrimary,
                BackColor = Color.Transparent,
                Font = DarkTheme.HeaderFont,
                TextAlign = ContentAlignment.BottomLeft
            };
            // The title and checkbox are created here, but they are placed inside the card built
            // by BuildGpuCard.
            gpuCard = BuildGpuCard(_gpuCardTitle, _gpuCheck);
        }

        _download = new Button
        {
            Text = Lang.T("local_ai_download_confirm_download"),
            AutoSize = false,
            Size = new Size(136, 38)
        };
        DarkTheme.StyleButton(_download, DarkTheme.ButtonKind.Primary);
        _download.Click += (_, _) =>
        {
            DialogResult = DialogResult.OK;
            Close();
        };

        var cancel = new Button
        {
            Text = Lang.T("dialog_cancel"),
            AutoSize = false,
            Size = new Size(112, 38),
            Margin = new Padding(0, 0, 12, 0)
        };
        DarkTheme.StyleButton(cancel, DarkTheme.ButtonKind.Secondary);
        cancel.Click += (_, _) =>
        {
            DialogResult = DialogResult.Cancel;
            Close();
        };

        var footer = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.RightToLeft,
            Height = 64,
            Padding = new Padding(16, 12, 20, 16),
            BackColor = DarkTheme.Background
        };
        // With RightToLeft flow, the first control added sits at the right edge. So Download is
        // rightmost, and Cancel sits to its left with its 12-pixel right margin as the gap.
        footer.Controls.Add(_download);
        footer.Controls.Add(cancel);

        // Docked controls are laid out in reverse order of addition. Top-docked ones therefore
        // read intro, warning, GPU card from the top, and the footer sits at the bottom.
        ContentPanel.Controls.Add(footer);
        if (gpuCard != null)
            ContentPanel.Controls.Add(gpuCard);
        ContentPanel.Controls.Add(_gpuWarning);
        ContentPanel.Controls.Add(_intro);

        FormClosing += (_, e) =>
        {
            // A close attempt is cancelled while DialogResult is anything other than OK or Cancel.
            // Only the two button handlers set these values before calling Close.
            if (DialogResult is not (DialogResult.OK or DialogResult.Cancel))
                e.Cancel = true;
        };

        // The static event holds a reference to this form until Dispose unsubscribes it.
        Lang.Changed += OnLangChanged;
        // In the confirm case the checkbox starts unchecked, so this call leaves Download
        // disabled.
        UpdateDownloadButton();
    }

    /// <summary>
    /// The host is 96 pixels high (88 + 8), with an 8-pixel bottom padding around a filled surface
    /// panel. The title is added after the checkbox, so it docks at the top and the checkbox fills
    /// the rest.
    /// </summary>
    private static Panel BuildGpuCard(Label title, DarkCheckBox check)
    {
        var host = new Panel
        {
            Dock = DockStyle.Top,
            Height = GpuCardHeight + 8,
            Padding = new Padding(20, 0, 20, 8),
            BackColor = DarkTheme.Background
        };
        var card = new DarkSurfacePanel(DarkTheme.SurfaceElevated)
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(16, 12, 16, 12)
        };
        var inner = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent };
        inner.Controls.Add(check);
        inner.Controls.Add(title);
        card.Controls.Add(inner);
        host.Controls.Add(card);
        return host;
    }

    private void UpdateDownloadButton()
    {
        // Example: with confirmation required and the box unchecked, this is false || false, so
        // Download is disabled. Without confirmation it is always true.
        _download.Enabled = !_requiresGpuConfirm || _gpuCheck.Checked;
    }

    private void OnLangChanged()
    {
        CardTitle = Lang.T("local_ai_download_confirm_title");
        _intro.Text = Lang.T("local_ai_download_confirm_intro");
        _gpuWarning.Text = Lang.T("local_ai_choice_gpu_warning");
        // The card title exists only in the confirm case.
        if (_gpuCardTitle != null)
            _gpuCardTitle.Text = Lang.T("local_ai_choice_gpu_card_title");
        _gpuCheck.Text = Lang.T("local_ai_choice_gpu_checkbox");
        _download.Text = Lang.T("local_ai_download_confirm_download");
    }

    protected override void Dispose(bool disposing)
    {
        // Unsubscribing only on managed disposal stops the static Lang.Changed event from keeping
        // this form alive.
        if (disposing)
            Lang.Changed -= OnLangChanged;

        base.Dispose(disposing);
    }
}
