/*
 * A topmost card without a close button that requires a choice between Hungarian and English. Each
 * button stores "hu" or "en" in SelectedLanguage and closes the card with DialogResult.OK. The
 * FormClosing handler cancels every other close except a Windows shutdown. The intro text comes
 * from WindowsUiLanguage, not from Lang.
 */
using SELVILOR.App.Core;
using SELVILOR.App.Localization;
using System.Windows.Forms;

namespace SELVILOR.App.UI;

public sealed class LanguagePickerForm : DarkCardForm
{
    private readonly Label _intro;

    /// <summary>
    /// Null until one of the buttons is clicked.
    /// </summary>
    public string? SelectedLanguage { get; private set; }

    public LanguagePickerForm()
    {
        // The title is a fixed string and is not looked up through Lang.
        CardTitle = "GarriRa";
        ShowCloseButton = false;
        Width = 440;
        Height = 208;
        TopMost = true;

        _intro = new Label
        {
            AutoSize = false,
            Dock = DockStyle.Top,
            Height = 68,
            Padding = new Padding(20, 16, 20, 8),
            TextAlign = System.Drawing.ContentAlignment.TopCenter,
            Text = WindowsUiLanguage.LanguagePickerIntro,
            Font = DarkTheme.HelpFont,
            ForeColor = DarkTheme.TextPrimary,
            BackColor = System.Drawing.Color.Transparent,
        };

        var row = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Padding = new Padding(20, 12, 20, 20),
            BackColor = DarkTheme.Background,
        };

        // The button labels are fixed native language names and are not localized.
        var huBtn = CreateLanguageButton("Magyar", "hu");
        var enBtn = CreateLanguageButton("English", "en");
        row.Controls.Add(huBtn);
        row.Controls.Add(enBtn);

        // The Fill row is added before the Top-docked intro, and WinForms docks later-added
        // controls first. So the intro takes the top 68 px and the row fills the rest.
        ContentPanel.Controls.Add(row);
        ContentPanel.Controls.Add(_intro);

        FormClosing += (_, e) =>
        {
            // Any close without a pick, such as Alt+F4, is cancelled; a logoff or shutdown is let
            // through.
            if (DialogResult != DialogResult.OK && e.CloseReason != CloseReason.WindowsShutDown)
            {
                e.Cancel = true;
            }
        };
    }

    private Button CreateLanguageButton(string label, string language)
    {
        var button = new Button
        {
            Text = label,
            Width = 176,
            Height = 52,
            Margin = new Padding(8, 0, 8, 0),
        };
        DarkTheme.StyleButton(button, DarkTheme.ButtonKind.Primary);
        button.Click += (_, _) =>
        {
            SelectedLanguage = language;
            // Setting OK before Close is what lets the FormClosing handler allow this close.
            DialogResult = DialogResult.OK;
            Close();
        };
        return button;
    }
}
