/*
 * A modal dialog that creates or edits one personal dictionary entry, with two text boxes for the
 * source and replacement text and three drop-down lists for match mode, case handling and
 * language, laid out as label and control pairs in a two-column table. The constructor fills every
 * control from the given entry, or leaves them blank. Each combo falls back to its first option
 * when the stored value matches none of its options. Save runs OnOk, which sets Entry and closes
 * with DialogResult.OK only after the trimmed texts pass validation, so callers should read Entry
 * only after an OK result.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using SELVILOR.App.Config;
using SELVILOR.App.Localization;

namespace SELVILOR.App.UI;

internal sealed class PersonalDictionaryEntryForm : DarkCardForm
{
    /// <summary>
    /// Stays null unless OnOk accepts the input; it is then a newly built object, not the instance
    /// passed to the constructor.
    /// </summary>
    public UserDictionaryEntry? Entry { get; private set; }

    private readonly TextBox _fromBox;
    private readonly TextBox _toBox;
    private readonly ComboBox _matchBox;
    private readonly ComboBox _caseBox;
    private readonly ComboBox _languageBox;
    /// <summary>
    /// Computed in the constructor but acted on in OnShown, once the form is visible and its
    /// controls can take focus.
    /// </summary>
    private readonly bool _focusToOnShow;

    /// <summary>
    /// A null argument opens the dialog in add mode and a non-null one in edit mode, so the title
    /// switches between the add and edit keys.
    /// </summary>
    public PersonalDictionaryEntryForm(UserDictionaryEntry? existing)
        : this(existing, isNew: existing == null)
    {
    }

    /// <summary>
    /// This overload lets a caller pass prefilled values while still marking the entry as new, for
    /// example a From value with an empty To.
    /// </summary>
    public PersonalDictionaryEntryForm(UserDictionaryEntry? source, bool isNew)
    {
        // If the caller pre-populated `From` but left `To` blank, focus should
        // go to the To field so the user types the replacement directly.
        _focusToOnShow = isNew && !string.IsNullOrEmpty(source?.From) && string.IsNullOrEmpty(source?.To);
        CardTitle = Lang.T(isNew ? "dictionary_entry_add_title" : "dictionary_entry_edit_title");
        Width = 480;
        Height = 380;
        MinimumSize = new Size(440, 340);
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;

        var table = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            Padding = new Padding(16, 16, 16, 12),
            AutoSize = false,
        };
        // The label column is fixed at 130 pixels and the input column takes all the remaining
        // width.
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        _fromBox = new TextBox
        {
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 2, 0, 12),
            Text = source?.From ?? "",
        };
        _toBox = new TextBox
        {
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 2, 0, 12),
            Text = source?.To ?? "",
        };

        _matchBox = MakeCombo(
            new ComboItem("whole_word", "dictionary_match_whole_word"),
            new ComboItem("substring", "dictionary_match_substring"));
        _caseBox = MakeCombo(
            new ComboItem("smart", "dictionary_case_smart"),
            new ComboItem("exact", "dictionary_case_exact"));
        _languageBox = MakeCombo(
            new ComboItem("all", "dictionary_language_all"),
            new ComboItem("hu", "dictionary_language_hu"),
            new ComboItem("en", "dictionary_language_en"));

        // If the normalized value matches no option, SelectValue picks the first item, so each
        // combo always ends up with a selection, which OnOk relies on when it casts SelectedItem.
        SelectValue(_matchBox, UserDictionaryDefaults.NormalizeMatch(source?.Match));
        SelectValue(_caseBox, UserDictionaryDefaults.NormalizeCase(source?.Case));
        SelectValue(_languageBox, UserDictionaryDefaults.NormalizeLanguage(source?.Language));

        // Row is passed by ref, so each AddRow call lands on the next row and the call order here
        // is the top-to-bottom order on screen.
        var row = 0;
        AddRow(table, ref row, "dictionary_field_from", _fromBox);
        AddRow(table, ref row, "dictionary_field_to", _toBox);
        AddRow(table, ref row, "dictionary_field_match", _matchBox);
        AddRow(table, ref row, "dictionary_field_case", _caseBox);
        AddRow(table, ref row, "dictionary_field_language", _languageBox);

        // Right-to-left flow puts the first button added, Save, at the right edge and Cancel to
        // its left.
        var buttonsRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.RightToLeft,
            Height = 56,
            Padding = new Padding(16, 12, 16, 12),
        };

        var saveButton = new Button
        {
            Text = Lang.T("dialog_ok"),
            Width = 100,
            Height = 32,
            Margin = new Padding(8, 0, 0, 0),
        };
        var cancelButton = new Button
        {
            Text = Lang.T("dialog_cancel"),
            Width = 100,
            Height = 32,
            Margin = new Padding(8, 0, 0, 0),
        };
        saveButton.Click += (_, _) => OnOk();
        cancelButton.Click += (_, _) =>
        {
            DialogResult = DialogResult.Cancel;
            Close();
        };

        DarkTheme.StyleButton(saveButton, DarkTheme.ButtonKind.Primary);
        DarkTheme.StyleButton(cancelButton, DarkTheme.ButtonKind.Secondary);

        buttonsRow.Controls.Add(saveButton);
        buttonsRow.Controls.Add(cancelButton);

        // Pressing Enter triggers the Save click, so it goes through the same validation in OnOk.
        AcceptButton = saveButton;

        // WinForms docks the last-added control first, so the bottom button row claims its height
        // before the table fills the remaining space.
        ContentPanel.Controls.Add(table);
        ContentPanel.Controls.Add(buttonsRow);
        DarkTheme.ApplyRecursive(ContentPanel.Controls);
        // This is set after the recursive theming pass, so this background colour is the one the
        // table keeps.
        table.BackColor = DarkTheme.Background;
    }

    protected override void OnShown(System.EventArgs e)
    {
        base.OnShown(e);
        if (_focusToOnShow)
        {
            _toBox.Focus();
        }
    }

    /// <summary>
    /// Each failed check shows a warning and returns with the dialog still open and the typed text
    /// intact. The ordinal comparison means "Color" to "color" counts as a valid replacement,
    /// because the two differ in case.
    /// </summary>
    private void OnOk()
    {
        var from = _fromBox.Text.Trim();
        var to = _toBox.Text.Trim();
        if (from.Length == 0)
        {
            DarkDialog.Show(Lang.T("dictionary_error_from_required"), CardTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (to.Length == 0)
        {
            DarkDialog.Show(Lang.T("dictionary_error_to_required"), CardTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (string.Equals(from, to, System.StringComparison.Ordinal))
        {
            DarkDialog.Show(Lang.T("dictionary_error_same"), CardTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        Entry = new UserDictionaryEntry
        {
            From = from,
            To = to,
            Match = ((ComboItem)_matchBox.SelectedItem!).Value,
            Case = ((ComboItem)_caseBox.SelectedItem!).Value,
            Language = ((ComboItem)_languageBox.SelectedItem!).Value,
        };
        DialogResult = DialogResult.OK;
        Close();
    }

    private static ComboBox MakeCombo(params ComboItem[] items)
    {
        var combo = new ComboBox
        {
            Dock = DockStyle.Fill,
            DropDownStyle = ComboBoxStyle.DropDownList,
            Margin = new Padding(0, 2, 0, 12),
        };
        // The combo stores the ComboItem objects themselves, so their ToString supplies the
        // displayed text and their Value is read back on save.
        combo.Items.AddRange(items.Cast<object>().ToArray());
        return combo;
    }

    private static void SelectValue(ComboBox box, string value)
    {
        // For example, a value of "xyz" with the match combo finds no item and selects Items[0],
        // "whole_word". Every combo built here has at least one item.
        box.SelectedItem = box.Items.Cast<ComboItem>().FirstOrDefault(i => i.Value == value) ?? box.Items[0];
    }

    private static void AddRow(TableLayoutPanel layout, ref int row, string labelKey, Control control)
    {
        // Missing row styles are added as AutoSize so each row takes the height of its tallest
        // control, and RowCount is raised to cover the new row.
        while (layout.RowStyles.Count <= row)
        {
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        }
        layout.RowCount = System.Math.Max(layout.RowCount, row + 1);

        var label = new Label
        {
            Text = Lang.T(labelKey),
            AutoSize = true,
            Anchor = AnchorStyles.Top | AnchorStyles.Left,
            Margin = new Padding(0, 5, 12, 4),
        };

        layout.Controls.Add(label, 0, row);
        layout.Controls.Add(control, 1, row);
        row++;
    }

    /// <summary>
    /// Pairs a stored identifier with a localization key; the text shown in the list is translated
    /// each time ToString is called.
    /// </summary>
    private sealed class ComboItem(string value, string langKey)
    {
        public string Value { get; } = value;
        private string LangKey { get; } = langKey;

        public override string ToString() => Lang.T(LangKey);
    }
}
