/*
 * A read-only text box that, once clicked or focused, enters capture mode and turns the next valid
 * key combination into a HotkeyChord. Keys reach TryCaptureKey through ProcessCmdKey. Escape or
 * loss of focus cancels and restores the previous text, while a valid chord updates Chord and
 * raises ChordChanged. SetFromKeyList and GetKeyList convert to and from lists of key names
 * through HotkeyChord.
 */
using System;
using SELVILOR.App.Hotkeys;
using System.Windows.Forms;

namespace SELVILOR.App.UI;

public sealed class HotkeyCaptureControl : UserControl
{
    private readonly TextBox _display;
    /// <summary>
    /// True from BeginCapture until EndCapture; while it is set, every key that reaches
    /// TryCaptureKey is swallowed.
    /// </summary>
    private bool _capturing;
    private HotkeyChord? _chord;
    private static readonly System.Drawing.Color CapturingBackColor =
        DarkTheme.Blend(DarkTheme.Warning, DarkTheme.SurfaceElevated, 0.28);

    public bool IsCapturing => _capturing;

    public event EventHandler? ChordChanged;

    /// <summary>
    /// The setter also refreshes the display, and null shows an empty box. It does not raise
    /// ChordChanged.
    /// </summary>
    public HotkeyChord? Chord
    {
        get => _chord;
        set
        {
            _chord = value;
            _display.Text = value?.DisplayText ?? "";
        }
    }

    public HotkeyCaptureControl()
    {
        _display = new TextBox
        {
            ReadOnly = true,
            BorderStyle = BorderStyle.FixedSingle,
            Dock = DockStyle.Fill,
            Cursor = Cursors.Hand,
            BackColor = DarkTheme.SurfaceElevated,
            ForeColor = DarkTheme.TextPrimary,
        };
        Height = 28;
        Controls.Add(_display);
        _display.Click += (_, _) => BeginCapture();
        _display.Enter += (_, _) => BeginCapture();
    }

    public void SetFromKeyList(IReadOnlyList<string> keys)
    {
        // TryParse's result, which may be null, goes straight to Chord.
        Chord = HotkeyChord.TryParse(keys);
    }

    public List<string> GetKeyList()
    {
        // Returns an empty list when no chord is set.
        return Chord?.ToKeyList() ?? new List<string>();
    }

    private void BeginCapture()
    {
        _capturing = true;
        _display.Text = Localization.Lang.T("hotkey_capture");
        _display.BackColor = CapturingBackColor;
        // Moves focus here so the following keystrokes reach ProcessCmdKey.
        Focus();
        Select();
    }

    /// <summary>
    /// Returns true when capture swallowed the key, and false outside capture so normal key
    /// handling continues.
    /// </summary>
    public bool TryCaptureKey(Keys keyData)
    {
        if (!_capturing)
        {
            return false;
        }

        if (keyData == Keys.Escape)
        {
            EndCapture(cancel: true);
            return true;
        }

        var chord = HotkeyChord.FromKeyData(keyData);
        // An invalid combination keeps capture active and is still swallowed.
        if (!chord.IsValid)
        {
            return true;
        }

        Chord = chord;
        EndCapture(cancel: false);
        // Raised only after capture has ended, so handlers see the new chord and the normal
        // background.
        ChordChanged?.Invoke(this, EventArgs.Empty);
        return true;
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        return TryCaptureKey(keyData) || base.ProcessCmdKey(ref msg, keyData);
    }

    protected override void OnLeave(EventArgs e)
    {
        if (_capturing)
        {
            EndCapture(cancel: true);
        }

        base.OnLeave(e);
    }

    private void EndCapture(bool cancel)
    {
        _capturing = false;
        _display.BackColor = DarkTheme.SurfaceElevated;
        // A cancel puts the previous chord's text, or empty text, back in place of the prompt. On
        // success the Chord setter has already set the text.
        if (cancel && _chord != null)
        {
            _display.Text = _chord.DisplayText;
        }
        else if (cancel)
        {
            _display.Text = "";
        }
    }
}
