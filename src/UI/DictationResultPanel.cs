/*
 * Shows the last stored dictation result in an always-on-top window and lets the user edit it.
 * Text typed into the box is saved back to LastDictationResultStore after a short debounce, and is
 * saved again when the window closes. Window size and position are read from the config UI bounds,
 * clamped to the screen, and written back after a move or resize; BoundsPreferenceChanged
 * announces each write. The auto-show checkbox and the Redo button report through events instead
 * of acting on their own. The flags _syncingAutoShow, _suppressTextChange and _applyingSavedBounds
 * stop changes made by code from being treated as user changes.
 */
using SELVILOR.App.Config;
using SELVILOR.App.Localization;
using SELVILOR.App.Services;

namespace SELVILOR.App.UI;

/// <summary>Non-modal, always-on-top panel for reviewing and editing dictation text.</summary>
internal sealed class DictationResultPanel : DarkCardForm
{
    /// <summary>
    /// Debounce window for saving. Each text change restarts the timer, so a burst of typing is
    /// saved once, 400 ms after the last keystroke.
    /// </summary>
    private const int AutoSaveDebounceMs = 400;
    private const int DefaultPanelWidth = 500;
    private const int DefaultPanelHeight = 400;
    /// <summary>
    /// These minimums set MinimumSize and are also passed to the clamp, so restored bounds never
    /// come out smaller than the form allows.
    /// </summary>
    private const int MinPanelWidth = 380;
    private const int MinPanelHeight = 300;

    private readonly AppConfig _config;
    private readonly TextBox _text;
    private readonly Label _meta;
    private readonly Label _hotkeys;
    private readonly Label _incompleteWarning;
    private readonly CheckBox _autoShowCheck;
    private readonly Button _redo;
    private readonly Button _close;
    /// <summary>
    /// These menu items are assigned in BuildTextContextMenu. The constructor calls it before
    /// RefreshTexts reads them, which is why null! is enough here.
    /// </summary>
    private ToolStripMenuItem _addToDictionaryItem = null!;
    private ToolStripMenuItem _cutItem = null!;
    private ToolStripMenuItem _copyItem = null!;
    private ToolStripMenuItem _pasteItem = null!;
    private ToolStripMenuItem _selectAllItem = null!;
    /// <summary>
    /// This is null when the store has nothing. Its Text is overwritten when edits are saved, so
    /// later saves compare against the latest stored text rather than the original transcript.
    /// </summary>
    private LastDictationResult? _result;
    /// <summary>
    /// Set while code sets the checkbox, so OnAutoShowCheckChanged does not write config or raise
    /// AutoShowChanged for it.
    /// </summary>
    private bool _syncingAutoShow;
    /// <summary>
    /// Set while code replaces the text box contents, so loading or dictionary rewrites do not
    /// start an autosave.
    /// </summary>
    private bool _suppressTextChange;
    /// <summary>
    /// Set while saved bounds are applied, so PersistBoundsPreference does not write them straight
    /// back.
    /// </summary>
    private bool _applyingSavedBounds;
    private System.Windows.Forms.Timer? _autoSaveTimer;

    public event Action<bool>? AutoShowChanged;

    public event Action<System.Drawing.Rectangle>? BoundsPreferenceChanged;

    public event Action? RedoRequested;

    public DictationResultPanel(AppConfig config)
    {
        _config = config;
        CardTitle = Lang.T("dictation_result_title");
        Width = DefaultPanelWidth;
        Height = DefaultPanelHeight;
        MinimumSize = new System.Drawing.Size(MinPanelWidth, MinPanelHeight);
        AllowNativeResize = true;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;

        // A width cap with zero height makes the label wrap at the panel width minus padding and
        // grow taller as needed.
        _meta = new Label
        {
            AutoSize = true,
            MaximumSize = new System.Drawing.Size(DefaultPanelWidth - 40, 0),
            ForeColor = DarkTheme.TextMuted,
            Font = DarkTheme.UiFont
        };

        _incompleteWarning = new Label
        {
            AutoSize = true,
            MaximumSize = new System.Drawing.Size(DefaultPanelWidth - 40, 0),
            ForeColor = DarkTheme.Warning,
            Font = DarkTheme.UiFont,
            Margin = new Padding(
                0,
                8,
                0,
                0),
            Visible = false
        };

        _hotkeys = new Label
        {
            AutoSize = true,
            MaximumSize = new System.Drawing.Size(DefaultPanelWidth - 40, 0),
            ForeColor = DarkTheme.TextMuted,
            Font = DarkTheme.UiFont,
            Margin = new Padding(
                0,
                8,
                0,
                0)
        };

        // GrowOnly lets the header grow to fit its wrapped labels without shrinking below earlier
        // sizes.
        var headerPanel = new Panel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowOnly,
            Padding = new Padding(16, 16, 16, 12),
            BackColor = DarkTheme.Background
        };
        var headerFlow = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowOnly,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Margin = Padding.Empty,
            Padding = Padding.Empty
        };
        headerFlow.Controls.Add(_meta);
        headerFlow.Controls.Add(_incompleteWarning);
        headerFlow.Controls.Add(_hotkeys);
        headerPanel.Controls.Add(headerFlow);

        _text = new TextBox
        {
            Multiline = true,
            ScrollBars = ScrollBars.Vertical,
            Dock = DockStyle.Fill,
            Font = DarkTheme.HelpFont,
            BorderStyle = BorderStyle.None,
            AcceptsReturn = true,
            AcceptsTab = false,
            BackColor = DarkTheme.Recessed,
            ForeColor = DarkTheme.TextPrimary
        };

        var textPanel = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(16, 0, 16, 4),
            BackColor = DarkTheme.Background
        };

        var textShell = new DarkSurfacePanel(DarkTheme.Recessed)
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(12, 8, 8, 8)
        };

        _text.ContextMenuStrip = BuildTextContextMenu();
        // Mono's TextBox keeps a menu of its own, shown before ContextMenuStrip until it is cleared;
        // on Windows there is none, so this changes nothing there.
        _text.ContextMenu = null;
        // Every text change goes through OnTextChanged, which decides whether an autosave is
        // scheduled.
        _text.TextChanged += (_, _) => OnTextChanged();
        textShell.Controls.Add(_text);
        textPanel.Controls.Add(textShell);

        _autoShowCheck = new DarkCheckBox
        {
            AutoSize = true,
            Margin = new Padding(0),
            ForeColor = DarkTheme.TextPrimary,
            BackColor = DarkTheme.Background
        };
        _autoShowCheck.CheckedChanged += OnAutoShowCheckChanged;

        var optionsBar = new Panel
        {
            Dock = DockStyle.Top,
            Height = 40,
            Padding = new Padding(16, 8, 16, 4),
            BackColor = DarkTheme.Background
        };
        var optionsFlow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            AutoSize = false,
            BackColor = DarkTheme.Background
        };
        optionsFlow.Controls.Add(_autoShowCheck);
        optionsBar.Controls.Add(optionsFlow);

        _redo = CreateBarButton(Lang.T("dictation_result_redo"), 150);
        DarkTheme.StyleButton(_redo, DarkTheme.ButtonKind.Secondary);
        _redo.Click += (_, _) => OnRedoClick();

        _close = CreateBarButton(Lang.T("last_dictation_close"), 96);
        DarkTheme.StyleButton(_close, DarkTheme.ButtonKind.Primary);
        _close.Click += (_, _) => Close();

        var actionBar = new Panel
        {
            Dock = DockStyle.Top,
            Height = 52,
            Padding = new Padding(16, 8, 16, 12),
            BackColor = DarkTheme.Background
        };
        // In a RightToLeft flow the first control added sits at the right edge, so Close ends up
        // to the right of Redo.
        var actionFlow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            AutoSize = false,
            BackColor = DarkTheme.Background
        };
        actionFlow.Controls.Add(_close);
        actionFlow.Controls.Add(_redo);
        actionBar.Controls.Add(actionFlow);

        // WinForms docks the last-added control first. The header therefore takes the top, the
        // action bar and options bar stack below it, and the text panel fills what remains.
        ContentPanel.Controls.Add(textPanel);
        ContentPanel.Controls.Add(optionsBar);
        ContentPanel.Controls.Add(actionBar);
        ContentPanel.Controls.Add(headerPanel);

        // Pressing Escape clicks Close, which closes the form and so runs the save logic in
        // OnFormClosing.
        CancelButton = _close;

        // BuildTextContextMenu has already run by this point, which RefreshTexts depends on.
        // ReloadFromConfig then loads the content and sets the checkbox without raising
        // AutoShowChanged.
        ApplyBoundsFromConfig();
        Lang.Changed += OnLangChanged;
        RefreshTexts();
        ReloadFromConfig(_config);
    }

    private static Button CreateBarButton(string text, int width) => new()
    {
        Text = text,
        AutoSize = false,
        Size = new System.Drawing.Size(width, 32),
        Margin = new Padding(8, 0, 0, 0)
    };

    /// <summary>
    /// Copies only the two output settings into this panel's own config object, then reloads the
    /// stored result. If the same object is passed in, the copy changes nothing. A visible panel is
    /// brought back to the front.
    /// </summary>
    public void ReloadFromConfig(AppConfig config)
    {
        _config.Output.ShowResultPanelAfterDictation = config.Output.ShowResultPanelAfterDictation;
        _config.Output.KeepLastRecording = config.Output.KeepLastRecording;
        SyncAutoShowCheckbox(_config.Output.ShowResultPanelAfterDictation);
        LoadContent();
        if (Visible)
        {
            Activate();
        }
    }

    private void SyncAutoShowCheckbox(bool showPanelAfterDictation)
    {
        _syncingAutoShow = true;
        try
        {
            _autoShowCheck.Checked = showPanelAfterDictation;
        }
        finally
        {
            _syncingAutoShow = false;
        }
    }

    /// <summary>
    /// Ignores the change when it comes from SyncAutoShowCheckbox. Only a user click updates config
    /// and notifies listeners.
    /// </summary>
    private void OnAutoShowCheckChanged(object? sender, EventArgs e)
    {
        if (_syncingAutoShow)
        {
            return;
        }

        var enabled = _autoShowCheck.Checked;
        _config.Output.ShowResultPanelAfterDictation = enabled;
        AutoShowChanged?.Invoke(enabled);
    }

    /// <summary>
    /// Reads the result from the store each time, so the panel shows whatever was saved most
    /// recently. Suppression keeps the text assignment from scheduling a save of the text that was
    /// just loaded.
    /// </summary>
    private void LoadContent()
    {
        _result = LastDictationResultStore.TryLoad();
        _suppressTextChange = true;
        try
        {
            // A missing result, or one with only whitespace, shows a short "no transcript" message
            // and hides the hint and warning. In that case _result may still be non-null.
            if (_result is null || string.IsNullOrWhiteSpace(_result.Text))
            {
                _text.Text = "";
                _meta.Text = Lang.T("error_no_transcript_short");
                _incompleteWarning.Visible = false;
                _hotkeys.Text = "";
                return;
            }

            _text.Text = _result.Text;
            _meta.Text = _result.FormatMetaLine();
            _hotkeys.Text = Lang.T("dictation_result_hotkeys");
            _incompleteWarning.Text = Lang.T("dictation_result_possibly_incomplete");
            _incompleteWarning.Visible = _result.PossiblyIncomplete;
        }
        finally
        {
            _suppressTextChange = false;
        }
    }

    /// <summary>
    /// Places the window 16 px inside the top-right corner of the work area. For example, a work
    /// area from 0 to 1920 with a 500 px window gives x = 1920 − 500 − 16 = 1404 and y = 16.
    /// </summary>
    private void PositionTopRight()
    {
        // Falls back to the first screen's work area when PrimaryScreen is null.
        var workArea = Screen.PrimaryScreen?.WorkingArea ?? Screen.AllScreens[0].WorkingArea;
        Location = new System.Drawing.Point(
            workArea.Right - Width - 16,
            workArea.Top + 16);
    }

    private void ApplyBoundsFromConfig()
    {
        _applyingSavedBounds = true;
        try
        {
            var saved = _config.Ui.ResultPanelBounds;
            if (saved.HasValue)
            {
                // The clamp uses the working area of the screen that contains the saved rectangle,
                // so bounds saved on a monitor that is now gone or smaller still end up visible.
                var desired = ClampBoundsToScreen(new System.Drawing.Rectangle(
                    saved.Left,
                    saved.Top,
                    saved.Width,
                    saved.Height));
                Size = desired.Size;
                Location = desired.Location;
                return;
            }

            Size = new System.Drawing.Size(DefaultPanelWidth, DefaultPanelHeight);
            PositionTopRight();
        }
        finally
        {
            _applyingSavedBounds = false;
        }
    }

    private static System.Drawing.Rectangle ClampBoundsToScreen(System.Drawing.Rectangle desired)
        => ResultPanelBounds.Clamp(
            desired,
            Screen.FromRectangle(desired).WorkingArea,
            MinPanelWidth,
            MinPanelHeight);

    /// <summary>
    /// Saves only the user's own placement. It skips while bounds are being restored, while the
    /// window is minimized or maximized, and while it is hidden. It also skips when nothing
    /// changed, so listeners are not told about identical bounds.
    /// </summary>
    private void PersistBoundsPreference()
    {
        if (_applyingSavedBounds || WindowState != FormWindowState.Normal || !Visible)
        {
            return;
        }

        var current = new System.Drawing.Rectangle(Location, Size);
        var saved = _config.Ui.ResultPanelBounds;
        if (saved.HasValue
            && saved.Left == current.Left
            && saved.Top == current.Top
            && saved.Width == current.Width
            && saved.Height == current.Height)
        {
            return;
        }

        // Updates the config bounds in place before raising the event; the event carries the
        // current rectangle.
        saved.HasValue = true;
        saved.Left = current.Left;
        saved.Top = current.Top;
        saved.Width = current.Width;
        saved.Height = current.Height;
        BoundsPreferenceChanged?.Invoke(current);
    }

    private void OnLangChanged()
    {
        RefreshTexts();
    }

    /// <summary>
    /// Called again on each language change. The meta line is rebuilt only when a transcript
    /// exists, because it comes from the result rather than a fixed key.
    /// </summary>
    private void RefreshTexts()
    {
        CardTitle = Lang.T("dictation_result_title");
        _close.Text = Lang.T("last_dictation_close");
        _redo.Text = Lang.T("dictation_result_redo");
        _autoShowCheck.Text = Lang.T("dictation_result_auto_show");
        _hotkeys.Text = Lang.T("dictation_result_hotkeys");
        _addToDictionaryItem.Text = Lang.T("transcript_add_to_dictionary");
        _cutItem.Text = Lang.T("menu_cut");
        _copyItem.Text = Lang.T("menu_copy");
        _pasteItem.Text = Lang.T("menu_paste");
        _selectAllItem.Text = Lang.T("menu_select_all");

        if (_result is not null && !string.IsNullOrWhiteSpace(_result.Text))
        {
            _meta.Text = _result.FormatMetaLine();
        }

        _incompleteWarning.Text = Lang.T("dictation_result_possibly_incomplete");
    }

    private ContextMenuStrip BuildTextContextMenu()
    {
        var menu = new ContextMenuStrip();
        _addToDictionaryItem = new ToolStripMenuItem(
            Lang.T("transcript_add_to_dictionary"),
            null,
            (_, _) => AddSelectionToDictionary());
        _cutItem = new ToolStripMenuItem(
            Lang.T("menu_cut"),
            null,
            (_, _) => _text.Cut());
        _copyItem = new ToolStripMenuItem(
            Lang.T("menu_copy"),
            null,
            (_, _) => _text.Copy());
        _pasteItem = new ToolStripMenuItem(
            Lang.T("menu_paste"),
            null,
            (_, _) => _text.Paste());
        _selectAllItem = new ToolStripMenuItem(
            Lang.T("menu_select_all"),
            null,
            (_, _) => _text.SelectAll());
        menu.Items.AddRange(new ToolStripItem[]
        {
            _addToDictionaryItem,
            new ToolStripSeparator(),
            _cutItem,
            _copyItem,
            _pasteItem,
            new ToolStripSeparator(),
            _selectAllItem
        });
        menu.Opening += OnTextMenuOpening;
        DarkMenu.Apply(menu);
        return menu;
    }

    /// <summary>
    /// Recomputed each time the menu opens, so the enabled states match the current selection and
    /// clipboard.
    /// </summary>
    private void OnTextMenuOpening(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        var selected = _text.SelectedText;
        var hasSelection = !string.IsNullOrEmpty(selected);
        _addToDictionaryItem.Enabled = TranscriptSelection.IsValidForDictionary(selected);
        _cutItem.Enabled = hasSelection;
        _copyItem.Enabled = hasSelection;
        _pasteItem.Enabled = Clipboard.ContainsText();
        // Select All is enabled only when the box has text that is not already fully selected.
        _selectAllItem.Enabled = _text.TextLength > 0 && _text.SelectionLength < _text.TextLength;
    }

    /// <summary>
    /// Opens the dictionary entry dialog pre-filled with the trimmed selection. If the entry is
    /// added, it re-applies the user dictionary to the whole text and saves right away. A selection
    /// that trims to empty does nothing.
    /// </summary>
    private void AddSelectionToDictionary()
    {
        try
        {
            var from = TranscriptSelection.TrimForDictionary(_text.SelectedText);
            if (from.Length == 0)
            {
                return;
            }

            // The selection becomes From; To is left empty for the user to fill in the dialog.
            var entry = new UserDictionaryEntry
            {
                From = from,
                To = "",
                Match = "whole_word",
                Case = "smart",
                Language = "all"
            };

            using var form = new PersonalDictionaryEntryForm(entry, isNew: true);
            form.TopMost = true;
            form.StartPosition = FormStartPosition.CenterScreen;
            // The dialog is top-most and is pushed to the foreground once shown, so it does not
            // open behind this top-most panel.
            form.Shown += (_, _) => ForceToForeground(form);

            if (form.ShowDialog(this) != DialogResult.OK || form.Entry is null)
            {
                return;
            }

            // The callback runs only when TryAdd reports a duplicate. It asks the user to confirm,
            // and Yes means go ahead. A false result ends here without touching the text.
            if (!DictionaryQuickAdd.TryAdd(
                form.Entry,
                fromName => DarkDialog.Show(
                    Lang.T("dictionary_warn_duplicate", fromName),
                    Lang.T("dictionary_title"),
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button1) == DialogResult.Yes))
            {
                return;
            }

            // When there is no result, the language passed to UserDictionary.Apply is an empty
            // string.
            var transcriptLanguage = _result?.AsrLanguage ?? "";
            // The rewrite is saved directly below, so the text change is suppressed to avoid a
            // second, debounced save.
            _suppressTextChange = true;
            try
            {
                _text.Text = UserDictionary.Apply(_text.Text, transcriptLanguage);
            }
            finally
            {
                _suppressTextChange = false;
            }

            PersistVisibleTextToStore();
        }
        catch (Exception ex)
        {
            AppLogger.Error($"AddSelectionToDictionary failed: {ex}");
            DarkDialog.Show(
                Lang.T("dictionary_add_failed"),
                Lang.T("dictionary_title"),
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
        finally
        {
            // Runs on every path, so focus comes back to this panel after the dialog or the error
            // box, unless it has been closed.
            if (!IsDisposed && Visible)
            {
                Activate();
            }
        }
    }

    /// <summary>
    /// Restores a minimized form first, because activating it while minimized would leave it
    /// minimized. Failures are only logged as warnings.
    /// </summary>
    private static void ForceToForeground(Form form)
    {
        try
        {
            if (form.WindowState == FormWindowState.Minimized)
            {
                form.WindowState = FormWindowState.Normal;
            }

            form.Activate();
            form.BringToFront();
            form.Focus();
        }
        catch (Exception ex)
        {
            AppLogger.Warn("ForceToForeground failed: " + ex.Message);
        }
    }

    private void OnTextChanged()
    {
        if (_suppressTextChange)
        {
            return;
        }

        ScheduleAutoSave();
    }

    /// <summary>
    /// The timer is created on first use. Removing the handler before adding it keeps exactly one
    /// handler attached. Stop followed by Start restarts the full interval, which is what makes
    /// this a debounce.
    /// </summary>
    private void ScheduleAutoSave()
    {
        _autoSaveTimer ??= new System.Windows.Forms.Timer
        {
            Interval = AutoSaveDebounceMs
        };

        _autoSaveTimer.Tick -= OnAutoSaveTimerTick;
        _autoSaveTimer.Tick += OnAutoSaveTimerTick;
        _autoSaveTimer.Stop();
        _autoSaveTimer.Start();
    }

    /// <summary>
    /// One-shot: the timer stops and drops its handler before saving, so each tick leads to at most
    /// one save.
    /// </summary>
    private void OnAutoSaveTimerTick(object? sender, EventArgs e)
    {
        StopAutoSaveTimer();
        PersistVisibleTextToStore();
    }

    private void StopAutoSaveTimer()
    {
        if (_autoSaveTimer is null)
        {
            return;
        }

        _autoSaveTimer.Stop();
        _autoSaveTimer.Tick -= OnAutoSaveTimerTick;
    }

    /// <summary>
    /// Redo is blocked with an information box when RedoAvailability returns a reason key.
    /// Otherwise only RedoRequested is raised, and the listener does the actual redo.
    /// </summary>
    private void OnRedoClick()
    {
        var unavailableKey = RedoAvailability.UnavailableReasonKey(_config);
        if (unavailableKey is not null)
        {
            DarkDialog.Show(
                Lang.T(unavailableKey),
                Lang.T("dictation_result_redo"),
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }

        RedoRequested?.Invoke();
    }

    /// <summary>
    /// Writes the trimmed text to the store only when a result exists, the text is not blank and it
    /// differs by ordinal comparison. For example, "hello " against a stored "hello" trims to an
    /// equal string, so nothing is written; clearing the box never overwrites the stored
    /// transcript.
    /// </summary>
    private void PersistVisibleTextToStore()
    {
        if (_result is null)
        {
            return;
        }

        var edited = _text.Text.Trim();
        if (edited.Length == 0)
        {
            return;
        }

        if (string.Equals(edited, _result.Text, StringComparison.Ordinal))
        {
            return;
        }

        _result.Text = edited;
        // The save is started without waiting for it to finish.
        LastDictationResultStore.SaveAsync(_result);
    }

    /// <summary>
    /// ResizeEnd fires after the user finishes moving or resizing the window. That is the moment
    /// the new bounds are saved.
    /// </summary>
    protected override void OnResizeEnd(EventArgs e)
    {
        base.OnResizeEnd(e);
        PersistBoundsPreference();
    }

    /// <summary>
    /// A pending debounced save is cancelled and replaced by an immediate one, so the last
    /// keystrokes are saved. Bounds are saved while the window is still visible, and the language
    /// handler is removed so a closed panel stops receiving updates.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        StopAutoSaveTimer();
        PersistVisibleTextToStore();
        PersistBoundsPreference();
        Lang.Changed -= OnLangChanged;
        base.OnFormClosing(e);
    }

    /// <summary>
    /// Stops the timer, disposes it and clears the reference. If the panel is disposed without
    /// closing, a pending tick cannot fire afterwards.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            StopAutoSaveTimer();
            _autoSaveTimer?.Dispose();
            _autoSaveTimer = null;
        }

        base.Dispose(disposing);
    }
}
