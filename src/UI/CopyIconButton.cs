/*
 * Shows a flat icon button that copies a text value to the clipboard, then switches to a
 * highlighted confirmation glyph and tooltip for 1.5 seconds before reverting. Setting Value both
 * stores the trimmed text and shows or hides the button, and a timer drives the revert.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SELVILOR.App.UI;

/// <summary>
/// Flat dashboard action that copies its value and briefly confirms with a
/// checkmark. Hidden while the value is unknown.
/// </summary>
internal sealed class CopyIconButton : Button
{
    private const string CopyGlyph = "\uE8C8";
    private const string CopiedGlyph = "\uE73E";
    private const int CopiedFeedbackMs = 1500;

    private readonly string _tipText;
    private readonly ToolTip _tip = new();
    private readonly System.Windows.Forms.Timer _feedback = new() { Interval = CopiedFeedbackMs };
    private string? _value;

    public CopyIconButton(string tipText)
    {
        _tipText = tipText;
        Width = 26;
        Height = 24;
        Margin = new Padding(8, 0, 0, 0);
        Padding = Padding.Empty;
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        FlatAppearance.MouseOverBackColor = DarkTheme.Recessed;
        FlatAppearance.MouseDownBackColor = DarkTheme.Recessed;
        BackColor = Color.Transparent;
        ForeColor = DarkTheme.TextMuted;
        Font = new Font("Segoe MDL2 Assets", 10);
        Text = CopyGlyph;
        TabStop = false;
        AccessibleName = tipText;
        Visible = false;
        _tip.SetToolTip(this, tipText);

        Click += (_, _) => Copy();
        _feedback.Tick += (_, _) => ShowCopied(false);
    }

    public string? Value
    {
        get => _value;
        set
        {
            // Null, empty and whitespace values all clear the value and hide the button; others
            // are stored trimmed, so "  ab " is copied as "ab".
            _value = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            Visible = _value is not null;
        }
    }

    private void Copy()
    {
        if (_value is null) return;
        try
        {
            Clipboard.SetText(_value);
            ShowCopied(true);
        }
        catch
        {
            // Clipboard can be briefly busy (clip managers); a failed copy
            // simply shows no confirmation.
        }
    }

    private void ShowCopied(bool copied)
    {
        // Stopping first means a second copy within the window restarts the full 1500 ms; the tick
        // calls this with false, which stops the timer so it fires only once.
        _feedback.Stop();
        Text = copied ? CopiedGlyph : CopyGlyph;
        ForeColor = copied ? DarkTheme.Accent : DarkTheme.TextMuted;
        _tip.SetToolTip(this, copied ? Localization.Lang.T("referral_copied") : _tipText);
        if (copied)
            _feedback.Start();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _feedback.Dispose();
            _tip.Dispose();
            // The icon font was created in the constructor, so the button disposes it.
            Font.Dispose();
        }
        base.Dispose(disposing);
    }
}
