/*
 * Two side-by-side buttons for Hungarian and English that highlight the current language and raise
 * LanguageChanged with "hu" or "en" when clicked. A click only reports the request and does not
 * move the highlight itself. The highlight, labels and colours are reapplied whenever SetLanguage
 * runs, including on every Lang.Changed. The subscription to that static event is removed in
 * Dispose.
 */
using System;
using System.Drawing;
using SELVILOR.App.Localization;
using System.Windows.Forms;

namespace SELVILOR.App.UI;

public sealed class LanguagePickerControl : UserControl
{
    private readonly Button _huBtn;
    private readonly Button _enBtn;
    /// <summary>
    /// Set while SetLanguage restyles the buttons, so the click handlers raise nothing during the
    /// update.
    /// </summary>
    private bool _suppress;

    public event Action<string>? LanguageChanged;

    public LanguagePickerControl()
    {
        Width = 248;
        Height = 36;
        MinimumSize = new Size(Width, Height);
        AutoSize = false;

        var row = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            AutoSize = false,
            Margin = new Padding(0),
            Padding = new Padding(0),
        };

        _huBtn = CreateLangButton("hu");
        _enBtn = CreateLangButton("en");

        row.Controls.Add(_huBtn);
        row.Controls.Add(_enBtn);
        Controls.Add(row);

        SetLanguage(Lang.Current);
        Lang.Changed += OnLangChanged;
    }

    private void OnLangChanged()
    {
        SetLanguage(Lang.Current);
    }

    private Button CreateLangButton(string lang)
    {
        // Tag records the language code, but the click handler uses the captured lang instead.
        var btn = new Button
        {
            Width = 120,
            Height = 30,
            Margin = new Padding(0, 0, 8, 0),
            Tag = lang,
        };
        DarkTheme.StyleButton(btn, DarkTheme.ButtonKind.Secondary);

        btn.Click += (_, _) =>
        {
            if (_suppress)
            {
                return;
            }

            LanguageChanged?.Invoke(lang);
        };

        return btn;
    }

    public void SetLanguage(string language)
    {
        _suppress = true;
        // Only the exact values "hu" and "en" match below, so a normalized value that is neither
        // leaves both buttons unselected.
        var normalized = Lang.Normalize(language);
        UpdateButton(_huBtn, "hu", normalized);
        UpdateButton(_enBtn, "en", normalized);
        _suppress = false;
    }

    private void UpdateButton(Button btn, string lang, string selected)
    {
        var isMatch = lang == selected;
        // Labels are read from Lang again on each call, so they follow the current UI language.
        btn.Text = Lang.T(lang == "hu" ? "lang_hu" : "lang_en");
        btn.BackColor = isMatch ? DarkTheme.Selection : DarkTheme.ButtonIdle;
        btn.ForeColor = isMatch ? DarkTheme.IconActive : DarkTheme.TextPrimary;
        // The selected button gets an accent border and a hover colour blended from Accent and
        // Selection; the other button uses the plain hover colour.
        btn.FlatAppearance.MouseOverBackColor = isMatch
            ? DarkTheme.Blend(DarkTheme.Accent, DarkTheme.Selection, 0.25)
            : DarkTheme.ButtonHover;
        btn.FlatAppearance.BorderColor = isMatch ? DarkTheme.Accent : DarkTheme.Border;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Removes the handler from the static Lang.Changed event, which otherwise keeps a
            // reference to this control.
            Lang.Changed -= OnLangChanged;
        }

        base.Dispose(disposing);
    }
}
