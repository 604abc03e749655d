using System;
using System.Drawing;
using System.Windows.Forms;
using SELVILOR.App.Config;
using SELVILOR.App.Localization;

namespace SELVILOR.App.UI;

/// <summary>
/// Wizard step for choosing local vs cloud AI for enhanced mode.
/// </summary>
public sealed class LocalAiChoiceForm : DarkCardForm
{
    /// <summary>
    /// Unused here. BuildGpuCard sets its own panel height of 96.
    /// </summary>
    private const int GpuCardHeight = 88;

    private readonly Label _intro;
    private readonly Label _gpuWarning;
    private readonly Label _gpuCardTitle;
    private readonly DarkCheckBox _gpuCheck;
    private readonly Button _cloudBtn;
    private readonly Button _localBtn;
    private readonly Button _back;
    private readonly Label _spaceLabel;
    private readonly FlowLayoutPanel _choices;

    public bool LocalLlmOptIn { get; private set; }

    public LocalAiChoiceForm(bool allowBack = true)
    {
        CardTitle = Lang.T("local_ai_choice_title");
        // With the close box hidden, FormClosing lets the form close only with OK or Cancel, so
        // the user must either choose or go back.
        ShowCloseButton = false;
        Width = 580;
        Height = 480;
        MinimumSize = new Size(520, 440);
        // TopMost keeps this step above other windows until a choice is made.
        TopMost = true;

        _intro = new Label
        {
            AutoSize = false,
            Dock = DockStyle.Top,
            Height = ChoiceButtonMinHeight,
            Padding = new Padding(20, 16, 20, 8),
            Text = Lang.T("local_ai_choice_intro"),
            ForeColor = DarkTheme.TextMuted,
            BackColor = Color.Transparent,
            Font = DarkTheme.HelpFont,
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
        };

        _gpuCardTitle = new Label
        {
            AutoSize = false,
            Dock = DockStyle.Top,
            Height = 28,
            Text = Lang.T("local_ai_choice_gpu_card_title"),
            ForeColor = DarkTheme.TextPrimary,
            BackColor = Color.Transparent,
            Font = DarkTheme.HeaderFont,
            TextAlign = ContentAlignment.BottomLeft,
        };

        _gpuCheck = new DarkCheckBox
        {
            AutoSize = false,
            Dock = DockStyle.Fill,
            Text = Lang.T("local_ai_choice_gpu_checkbox"),
            BackColor = DarkTheme.SurfaceElevated,
            TextAlign = ContentAlignment.MiddleLeft,
        };
        _gpuCheck.CheckedChanged += (_, _) => UpdateLocalButtonState();

        var gpuCardPanel = BuildGpuCard();

        _spaceLabel = new Label
        {
            AutoSize = false,
            Dock = DockStyle.Top,
            Height = 28,
            Padding = new Padding(20, 4, 20, 0),
            ForeColor = DarkTheme.TextMuted,
            BackColor = Color.Transparent,
            Font = DarkTheme.HelpFont,
        };

        _cloudBtn = CreateChoiceButton(Lang.T("local_ai_choice_cloud"), Lang.T("local_ai_choice_cloud_hint"));
        _localBtn = CreateChoiceButton(Lang.T("local_ai_choice_local"), Lang.T("local_ai_choice_local_hint"));
        _cloudBtn.Click += (_, _) => Complete(cloudOnly: true);
        // The local button stays clickable so that, without the GPU confirmation, a click moves
        // focus to the checkbox and does not complete the step.
        _localBtn.Click += (_, _) =>
        {
            if (!_gpuCheck.Checked)
            {
                _gpuCheck.Focus();
                return;
            }

            Complete(cloudOnly: false);
        };

        DarkTheme.StyleButton(_cloudBtn, DarkTheme.ButtonKind.Primary);
        DarkTheme.StyleButton(_localBtn, DarkTheme.ButtonKind.Secondary);
        // The constructor calls this twice, here and again at the end. Both calls give the same
        // result because the checkbox is still unchecked.
        UpdateLocalButtonState();

        _choices = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Padding = new Padding(20, 12, 20, 8),
            BackColor = DarkTheme.Background,
        };
        // Local is added first, so TopDown flow lists it above cloud even though cloud is the
        // Primary button.
        _choices.Controls.Add(_localBtn);
        _choices.Controls.Add(_cloudBtn);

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
            // Going back uses Cancel, which the FormClosing guard allows, and LocalLlmOptIn stays
            // false.
            DialogResult = DialogResult.Cancel;
            Close();
        };

        var footer = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.RightToLeft,
            Height = 64,
            Padding = new Padding(16, 12, 20, 16),
            BackColor = DarkTheme.Background,
        };
        if (allowBack)
            footer.Controls.Add(_back);

        // Dock.Top controls stack in reverse order of adding. Adding intro last puts it at the
        // top, and the Fill panel of choices is added first, before the footer, so it is docked
        // last and takes the space that remains.
        ContentPanel.Controls.Add(_choices);
        ContentPanel.Controls.Add(footer);
        ContentPanel.Controls.Add(_spaceLabel);
        ContentPanel.Controls.Add(gpuCardPanel);
        ContentPanel.Controls.Add(_gpuWarning);
        ContentPanel.Controls.Add(_intro);

        // Every close other than OK or Cancel is refused, including Alt+F4 and closing from the
        // taskbar. With no Back, Cancel comes only from the framework's modal close, so it is
        // refused too.
        FormClosing += (_, e) =>
        {
            if (DialogResult is DialogResult.OK || (DialogResult is DialogResult.Cancel && allowBack))
                return;
            e.Cancel = true;
        };
        // Lang.Changed outlives this form, so Dispose removes the handler. Without that, the form
        // would stay reachable and keep receiving updates after it closes.
        Lang.Changed += OnLangChanged;

        RefreshSpaceLabel();
        UpdateLocalButtonState();
    }

    //Grow the height so the choices and the footer below them stay fully inside the window.
    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        GrowHeightToFit(_choices);
    }

    //Elevated "recessed-style" surface holding the GPU checkbox and its title.
    //Explicit panel heights (no AutoSize rows) keep every piece of text clear of its neighbours.
    private Panel BuildGpuCard()
    {
        var panel = new Panel
        {
            Dock = DockStyle.Top,
            Height = 96,
            Padding = new Padding(20, 0, 20, 8),
            BackColor = DarkTheme.Background,
        };

        var card = new DarkSurfacePanel(DarkTheme.SurfaceElevated)
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(16, 12, 16, 12),
        };

        var textBlock = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.Transparent,
        };

        //The title label is docked top; the checkbox fills the remaining band.
        textBlock.Controls.Add(_gpuCheck);
        // The title is added after the checkbox so that docking places the Top title first and the
        // Fill checkbox takes the rest.
        textBlock.Controls.Add(_gpuCardTitle);

        card.Controls.Add(textBlock);
        panel.Controls.Add(card);

        return panel;
    }

    private Button CreateChoiceButton(string title, string hint)
    {
        var button = new Button
        {
            Text = string.Empty,
            AutoSize = false,
            Width = ChoiceButtonWidth,
            Margin = new Padding(0, 0, 0, 12),
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(16, 12, 16, 12),
            Tag = (title, hint),
        };
        // At creation the 72 pixel minimum is not scaled for DPI, unlike SetChoiceButtonText. For
        // example, at 144 DPI it scales to 108.
        button.Height = Math.Max(ChoiceButtonMinHeight,
            MeasureChoiceButtonHeight(button.Width, button.Padding, title, hint));
        //Title and hint are drawn as two separate lines.
        button.Paint += ChoiceButton_Paint;
        return button;
    }

    //Set title + hint together so the choice buttons always draw both lines of the current language.
    private static void SetChoiceButtonText(Button button, string title, string hint)
    {
        // Painting reads the (title, hint) pair from Tag, so Tag must always hold exactly that
        // tuple, or the button draws nothing.
        button.Tag = (title, hint);
        // Scales the 72 pixel minimum to the button's DPI. For example, at 120 DPI the minimum is
        // 72 * 120 / 96 = 90.
        var minH = ChoiceButtonMinHeight * button.GetDeviceDpi() / 96;
        button.Height = Math.Max(minH, MeasureChoiceButtonHeight(button.Width, button.Padding, title, hint));
        button.Invalidate();
    }

    private const int ChoiceButtonWidth = 512;
    private const int ChoiceButtonMinHeight = 72;
    private const TextFormatFlags ChoiceTextSingleLine =
        TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;

    //Both button texts measured as single lines, plus the fixed padding and the hint
    //gap -- the content box the button must provide so the title and hint never overlap.
    private static int MeasureChoiceButtonHeight(int width, Padding padding, string title, string hint)
    {
        // Kept at 1 or more so a padding wider than the button never gives a zero or negative
        // width to the measurement.
        int textWidth = Math.Max(1, width - padding.Horizontal);
        int titleH = TextRenderer.MeasureText(title, DarkTheme.HeaderFont,
            new Size(textWidth, 0), ChoiceTextSingleLine).Height;
        int hintH = TextRenderer.MeasureText(hint, DarkTheme.HelpFont,
            new Size(textWidth, 0), ChoiceTextSingleLine).Height;
        // Adds a 2 pixel gap between title and hint and 4 pixels of slack. For example, a title of
        // 20, a hint of 16 and padding of 24 give 20 + 2 + 16 + 24 + 4 = 66, so the 72 minimum
        // applies.
        return titleH + 2 + hintH + padding.Vertical + 4;
    }

    private static void ChoiceButton_Paint(object? sender, PaintEventArgs e)
    {
        // Buttons whose Tag is not a (string, string) pair are left blank.
        if (sender is not Button button || button.Tag is not (string title, string hint))
            return;

        var g = e.Graphics;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

        var titleFont = DarkTheme.HeaderFont;
        var hintFont = DarkTheme.HelpFont;
        int left = button.Padding.Left;
        int top = button.Padding.Top;
        int textWidth = button.ClientSize.Width - button.Padding.Horizontal;

        //A button sized for shorter text is grown so title and hint can never collide.
        int titleH = TextRenderer.MeasureText(g, title, titleFont,
            new Size(textWidth, 0), ChoiceTextSingleLine).Height;
        int hintH = TextRenderer.MeasureText(g, hint, hintFont,
            new Size(textWidth, 0), ChoiceTextSingleLine).Height;
        // This must use the same formula as MeasureChoiceButtonHeight, or the paint pass and the
        // sizing pass will disagree and the button can resize again and again.
        int needHeight = titleH + 2 + hintH + button.Padding.Vertical + 4;
        if (button.Height < needHeight)
        {
            button.Height = needHeight;
            // Nothing is drawn on this pass. Changing the height causes a new paint that draws at
            // the larger size.
            return;
        }

        TextRenderer.DrawText(g, title, titleFont,
            new Rectangle(left, top, textWidth, titleH), button.ForeColor,
            TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis | TextFormatFlags.Top);

        var hintColor = DarkTheme.Blend(button.ForeColor, button.BackColor, 0.68);
        int hintTop = top + titleH + 2;
        // Clamped to zero so a button that is too short gets an empty rectangle and not a negative
        // height.
        int hintAreaH = Math.Max(0, button.ClientSize.Height - button.Padding.Bottom - hintTop);
        TextRenderer.DrawText(g, hint, hintFont,
            new Rectangle(left, hintTop, textWidth, hintAreaH), hintColor,
            TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis | TextFormatFlags.Top);
    }

    private void Complete(bool cloudOnly)
    {
        // The only place LocalLlmOptIn becomes true is the local path, which is reached only when
        // the GPU box is checked.
        LocalLlmOptIn = !cloudOnly;
        DialogResult = DialogResult.OK;
        Close();
    }

    private void UpdateLocalButtonState()
    {
        var gpuReady = _gpuCheck.Checked;

        DarkTheme.StyleButton(_cloudBtn, DarkTheme.ButtonKind.Primary);
        DarkTheme.StyleButton(_localBtn, DarkTheme.ButtonKind.Secondary);

        //Always clickable — a click while the GPU box is unchecked moves focus to it.
        //Readability comes from contrast (idle fill + TextPrimary text), not from a
        //colour that reads as hover affordance when disabled.
        _localBtn.Enabled = true;
        _localBtn.ForeColor = DarkTheme.TextPrimary;
        _localBtn.Cursor = gpuReady ? Cursors.Hand : Cursors.Default;
        _localBtn.FlatAppearance.BorderColor = gpuReady ? DarkTheme.Border : DarkTheme.TextMuted;
        // The local button is not disabled. It only uses the disabled fill and a muted border when
        // unchecked, so it stays clickable to move focus to the checkbox.
        _localBtn.BackColor = gpuReady ? DarkTheme.ButtonIdle : DarkTheme.ButtonDisabled;
    }

    private void RefreshSpaceLabel()
    {
        var free = DataRootSettings.TryGetFreeSpaceBytes(AppPaths.DataRoot);
        // A null result means free space could not be read, and the label shows a separate
        // "unknown" text in that case and not a number.
        _spaceLabel.Text = free is null
            ? Lang.T("data_folder_space_unknown")
            : Lang.T("data_folder_free_space", FormatGb(free.Value));
    }

    private void OnLangChanged()
    {
        CardTitle = Lang.T("local_ai_choice_title");
        _intro.Text = Lang.T("local_ai_choice_intro");
        _gpuWarning.Text = Lang.T("local_ai_choice_gpu_warning");
        _gpuCardTitle.Text = Lang.T("local_ai_choice_gpu_card_title");
        _gpuCheck.Text = Lang.T("local_ai_choice_gpu_checkbox");
        SetChoiceButtonText(_cloudBtn, Lang.T("local_ai_choice_cloud"), Lang.T("local_ai_choice_cloud_hint"));
        SetChoiceButtonText(_localBtn, Lang.T("local_ai_choice_local"), Lang.T("local_ai_choice_local_hint"));
        _back.Text = Lang.T("wizard_back");
        RefreshSpaceLabel();
        UpdateLocalButtonState();
    }

    private static string FormatGb(long bytes) =>
        (bytes / 1_000_000_000.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            Lang.Changed -= OnLangChanged;
        base.Dispose(disposing);
    }
}
