using System.Drawing.Drawing2D;
using SELVILOR.App.Localization;

namespace SELVILOR.App.UI;

/// <summary>
/// Themed replacement for <see cref="MessageBox"/>: a dark card with the caption in its title bar,
/// an optional icon, the word-wrapped message and localized buttons. Sized to its text and shown
/// modally above other windows.
/// </summary>
internal sealed class DarkDialog : DarkCardForm
{
    private const int PadX = DarkTheme.SpaceXl;
    private const int PadTop = DarkTheme.SpaceXl;
    private const int PadBottom = DarkTheme.SpaceSm;
    private const int IconSize = 32;
    private const int IconGap = 14;
    private const int MinTextWidth = 260;
    private const int MaxTextWidth = 440;
    private const int ButtonHeight = 32;
    private const int MinButtonWidth = 96;
    private const int ButtonGap = DarkTheme.SpaceSm;
    private const int ButtonRowHeight = 60;
    /// <summary>The card's 1 px frame on both sides plus the accent strip.</summary>
    private const int ChromeWidth = 2 + DarkTheme.AccentStripWidth;
    /// <summary>The card's 1 px frame at top and bottom plus the title bar.</summary>
    private const int ChromeHeight = 2 + DarkTheme.TitleBarHeight;
    /// <summary>Title text padding and the close button, so the caption is not cut off.</summary>
    private const int CaptionChrome = 12 + 42 + DarkTheme.SpaceMd;

    private const TextFormatFlags MessageFlags =
        TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl;

    private static readonly Font GlyphFont = new("Segoe UI", 13f, FontStyle.Bold);

    private readonly MessageBoxIcon _icon;
    /// <summary>What closing without a button returns; None when the dialog demands an answer.</summary>
    private readonly DialogResult _dismissResult;
    private bool _answered;
    private Button? _defaultButton;

    /// <summary>
    /// Same parameters and results as MessageBox.Show. The close button and Escape give Cancel
    /// when there is a Cancel button and OK for an OK-only dialog; Yes/No must be answered.
    /// </summary>
    public static DialogResult Show(
        string text,
        string? caption = null,
        MessageBoxButtons buttons = MessageBoxButtons.OK,
        MessageBoxIcon icon = MessageBoxIcon.None,
        MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1)
    {
        using var dialog = new DarkDialog(text ?? "", caption ?? "", buttons, icon, defaultButton);
        return dialog.ShowDialog();
    }

    private DarkDialog(
        string text,
        string caption,
        MessageBoxButtons buttons,
        MessageBoxIcon icon,
        MessageBoxDefaultButton defaultButton)
    {
        _icon = icon;
        CardTitle = caption;
        // A message can come from a tray action while another app is in front.
        DemandsForeground = true;

        var choices = Choices(buttons);
        _dismissResult = choices.Any(c => c.Result == DialogResult.Cancel) ? DialogResult.Cancel
            : buttons == MessageBoxButtons.OK ? DialogResult.OK
            : DialogResult.None;
        ShowCloseButton = _dismissResult != DialogResult.None;

        // Text is measured in device pixels; the sizes below are in 96-DPI units because the card
        // scales itself to the screen's DPI on load.
        float scale;
        using (var screen = Graphics.FromHwnd(IntPtr.Zero))
            scale = Math.Max(1f, screen.DpiX / 96f);
        int Logical(int devicePixels) => (int)Math.Ceiling(devicePixels / scale);

        var font = DarkTheme.UiFont;
        var iconPart = HasIcon ? IconSize + IconGap : 0;

        var buttonRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = ButtonRowHeight,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            Padding = new Padding(PadX, DarkTheme.SpaceMd, PadX, DarkTheme.SpaceLg),
            BackColor = DarkTheme.Background,
        };
        var defaultIndex = defaultButton switch
        {
            MessageBoxDefaultButton.Button2 => 1,
            MessageBoxDefaultButton.Button3 => 2,
            _ => 0,
        };
        defaultIndex = Math.Min(defaultIndex, choices.Length - 1);

        var buttonsWidth = 2 * PadX;
        for (var i = 0; i < choices.Length; i++)
        {
            var (langKey, result) = choices[i];
            var label = Lang.T(langKey);
            var button = new Button
            {
                Text = label,
                Width = Math.Max(MinButtonWidth, Logical(TextRenderer.MeasureText(label, font).Width) + 28),
                Height = ButtonHeight,
                Margin = new Padding(ButtonGap, 0, 0, 0),
            };
            DarkTheme.StyleButton(button, i == defaultIndex ? DarkTheme.ButtonKind.Primary : DarkTheme.ButtonKind.Secondary);
            button.Click += (_, _) =>
            {
                _answered = true;
                DialogResult = result;
            };
            // With right-to-left flow the first button sits rightmost, as OK does in the other
            // dialogs.
            buttonRow.Controls.Add(button);
            buttonsWidth += button.Width + ButtonGap;

            if (i == defaultIndex)
            {
                AcceptButton = button;
                _defaultButton = button;
            }
            if (result == _dismissResult)
                CancelButton = button;
        }

        // The text column takes the message's natural width within the limits, then widens if the
        // buttons or the caption need more room.
        var singleLine = Logical(TextRenderer.MeasureText(text, font, Size.Empty, TextFormatFlags.NoPrefix).Width) + 2;
        var contentWidth = 2 * PadX + iconPart + Math.Max(MinTextWidth, Math.Min(MaxTextWidth, singleLine));
        var captionWidth = Logical(TextRenderer.MeasureText(caption, DarkTheme.TitleFont).Width) + CaptionChrome;
        contentWidth = Math.Max(contentWidth, Math.Max(buttonsWidth, Math.Min(captionWidth, 2 * PadX + iconPart + MaxTextWidth)));
        var textWidth = contentWidth - 2 * PadX - iconPart;
        var textHeight = string.IsNullOrEmpty(text)
            ? 0
            : Logical(TextRenderer.MeasureText(text, font, new Size((int)(textWidth * scale), int.MaxValue), MessageFlags).Height) + 2;

        var message = new Label
        {
            AutoSize = false,
            UseMnemonic = false,
            Text = text,
            Font = font,
            ForeColor = DarkTheme.TextPrimary,
            BackColor = Color.Transparent,
            Size = new Size(textWidth, textHeight),
            // A short message is centred on the icon; a longer one starts level with its top.
            Location = new Point(PadX + iconPart, PadTop + (HasIcon ? Math.Max(0, (IconSize - textHeight) / 2) : 0)),
        };

        var body = new Panel
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            BackColor = DarkTheme.Background,
        };
        body.Controls.Add(message);
        if (HasIcon)
        {
            var iconBox = new Panel
            {
                Bounds = new Rectangle(PadX, PadTop, IconSize, IconSize),
                BackColor = DarkTheme.Background,
            };
            iconBox.Paint += (_, e) => PaintIcon(e.Graphics, iconBox.ClientRectangle);
            body.Controls.Add(iconBox);
        }

        // Scrolling keeps a very long message reachable when the card is capped to the screen.
        var bodyHeight = PadTop + Math.Max(textHeight, HasIcon ? IconSize : 0) + PadBottom;
        ClientSize = new Size(ChromeWidth + contentWidth, ChromeHeight + bodyHeight + ButtonRowHeight);

        ContentPanel.Controls.Add(body);
        ContentPanel.Controls.Add(buttonRow);
    }

    private bool HasIcon => _icon is MessageBoxIcon.Error or MessageBoxIcon.Warning
        or MessageBoxIcon.Question or MessageBoxIcon.Information;

    /// <summary>
    /// Buttons in MessageBox order (Button1 first). AbortRetryIgnore has no strings and no caller,
    /// so it falls back to a single OK.
    /// </summary>
    private static (string LangKey, DialogResult Result)[] Choices(MessageBoxButtons buttons) => buttons switch
    {
        MessageBoxButtons.OKCancel => [("dialog_ok", DialogResult.OK), ("dialog_cancel", DialogResult.Cancel)],
        MessageBoxButtons.YesNo => [("dialog_yes", DialogResult.Yes), ("dialog_no", DialogResult.No)],
        MessageBoxButtons.YesNoCancel =>
            [("dialog_yes", DialogResult.Yes), ("dialog_no", DialogResult.No), ("dialog_cancel", DialogResult.Cancel)],
        MessageBoxButtons.RetryCancel => [("dialog_retry", DialogResult.Retry), ("dialog_cancel", DialogResult.Cancel)],
        _ => [("dialog_ok", DialogResult.OK)],
    };

    private void PaintIcon(Graphics g, Rectangle bounds)
    {
        var (color, glyph) = _icon switch
        {
            MessageBoxIcon.Error => (DarkTheme.Danger, "\u00D7"),
            MessageBoxIcon.Warning => (DarkTheme.Warning, "!"),
            MessageBoxIcon.Question => (DarkTheme.Accent, "?"),
            _ => (DarkTheme.Accent, "i"),
        };

        var previousSmoothing = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var circle = new RectangleF(bounds.X + 1, bounds.Y + 1, bounds.Width - 2, bounds.Height - 2);
        using (var fill = new SolidBrush(DarkTheme.Blend(color, DarkTheme.Background, 0.2)))
            g.FillEllipse(fill, circle);
        using (var pen = new Pen(color, 1.5f))
            g.DrawEllipse(pen, circle);
        g.SmoothingMode = previousSmoothing;

        TextRenderer.DrawText(g, glyph, GlyphFont, bounds, color,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding | TextFormatFlags.SingleLine);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Focus goes to the default button, as in MessageBox, so Space answers with it too.
        _defaultButton?.Select();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (!_answered)
        {
            // A dialog that demands an answer cannot be closed by the user without one, as with
            // MessageBox's Yes/No; otherwise closing counts as the dismiss button.
            if (_dismissResult == DialogResult.None && e.CloseReason == CloseReason.UserClosing)
                e.Cancel = true;
            else if (_dismissResult != DialogResult.None)
                DialogResult = _dismissResult;
        }

        base.OnFormClosing(e);
    }
}
