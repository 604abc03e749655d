/*
 * Shows the third-party model notices in a read-only scrolling dialog. LegalNoticesContent picks
 * the Hungarian file under content/legal when Lang.Current is "hu" and the English file otherwise.
 * When the chosen file is missing, it returns a one-line message in that language instead.
 * LegalNoticesForm rebuilds the text on every Lang.Changed and unsubscribes in Dispose.
 */
using System.IO;
using SELVILOR.App.Localization;

namespace SELVILOR.App.UI;

internal static class LegalNoticesContent
{
    /// <summary>
    /// Trims trailing whitespace and appends exactly one newline. For example, a file ending
    /// "text\r\n\r\n" becomes "text" plus Environment.NewLine.
    /// </summary>
    public static string Build()
    {
        var lang = Lang.Current;
        var localized = Path.Combine(
            AppPaths.InstallRoot,
            "content",
            "legal",
            lang == "hu" ? "third-party-models.hu.txt" : "third-party-models.en.txt");
        if (File.Exists(localized))
            return File.ReadAllText(localized).TrimEnd() + Environment.NewLine;
        // Names the relative path of the expected file, so a missing file is visible in the dialog
        // rather than raising an exception.
        return lang == "hu"
            ? $"A „Licenc és modellek” fájl hiányzik: content\\legal\\third-party-models.hu.txt"
            : $"Legal notices file missing: content\\legal\\third-party-models.en.txt";
    }
}

public sealed class LegalNoticesForm : DarkCardForm
{
    private readonly TextBox _box;

    public LegalNoticesForm()
    {
        CardTitle = Lang.T("legal_notices_title");
        Width = 620;
        Height = 580;
        MinimumSize = new Size(500, 420);

        _box = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            Dock = DockStyle.Fill,
            Font = DarkTheme.HelpFont,
            BorderStyle = BorderStyle.None,
            BackColor = DarkTheme.Recessed,
            ForeColor = DarkTheme.TextPrimary,
            TabStop = false,
            Text = LegalNoticesContent.Build(),
        };

        var textCard = new DarkSurfacePanel(DarkTheme.Recessed)
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(12, 12, 8, 12),
        };
        textCard.Controls.Add(_box);

        var ok = new Button
        {
            DialogResult = DialogResult.OK,
            Dock = DockStyle.Right,
            Height = 40,
            Width = 132,
            Text = Lang.T("legal_notices_ok"),
        };
        DarkTheme.StyleButton(ok, DarkTheme.ButtonKind.Primary);

        var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20, 16, 20, 12), BackColor = DarkTheme.Background };
        body.Controls.Add(textCard);
        var buttons = new Panel { Dock = DockStyle.Bottom, Height = 60, Padding = new Padding(20, 8, 20, 16), BackColor = DarkTheme.Background };
        buttons.Controls.Add(ok);
        // The fill body is added before the bottom button strip, so docking gives the text the
        // space left above the buttons.
        ContentPanel.Controls.Add(body);
        ContentPanel.Controls.Add(buttons);

        AcceptButton = ok;
        Lang.Changed += OnLangChanged;
    }

    /// <summary>
    /// Rebuilds the whole text, because the file chosen depends on the current language.
    /// </summary>
    private void OnLangChanged()
    {
        CardTitle = Lang.T("legal_notices_title");
        _box.Text = LegalNoticesContent.Build();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            Lang.Changed -= OnLangChanged;
        base.Dispose(disposing);
    }
}
