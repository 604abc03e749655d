/*
 * Modal dialog for choosing where app data is stored: the default root or a folder picked with
 * FolderBrowserDialog. The raw choice is kept in _chosenPath, and each change calls
 * RefreshPathDisplay, which resolves the effective root through DataRootSettings, makes the active
 * choice button Primary, shows free space and enables Continue only when the effective root is
 * writable. Continue checks writability again before closing with OK, Back closes with Cancel, and
 * FormClosing refuses other ways out. Texts are rebuilt when the language changes.
 */
using System.Globalization;
using SELVILOR.App.Config;
using SELVILOR.App.Localization;

namespace SELVILOR.App.UI;

/// <summary>
/// Branded first-run folder picker that replaces the bare FolderBrowserDialog for
/// model storage selection. Uses DarkCardForm to match the rest of the app UI.
/// </summary>
public sealed class DataFolderPickerForm : DarkCardForm
{
    /// <summary>
    /// Five billion bytes, in the same decimal units as FormatGb; for example 4,200,000,000 free
    /// bytes shows as "4.2" with the warning color.
    /// </summary>
    private const long LowSpaceWarningBytes = 5L * 1000 * 1000 * 1000;

    private readonly Label _intro;
    private readonly Button _recommendedBtn;
    private readonly Button _customBtn;
    private readonly Label _effectiveNote;
    private readonly Label _spaceLabel;
    private readonly Button _continue;
    private readonly Button _back;
    /// <summary>
    /// The raw choice; what is tested and shown is the result of ResolveEffectiveRoot on it.
    /// </summary>
    private string _chosenPath;

    public string SelectedPath => _chosenPath;

    public DataFolderPickerForm(bool allowBack = true)
    {
        // Starts from the configured root when there is one, else from the default root.
        _chosenPath = DataRootSettings.TryGetConfiguredRoot() ?? DataRootSettings.GetDefaultRoot();

        CardTitle = Lang.T("data_folder_title");
        ShowCloseButton = false;
        Width = 580;
        Height = 428;
        MinimumSize = new Size(520, 400);
        TopMost = true;

        _intro = new Label
        {
            AutoSize = false,
            Dock = DockStyle.Top,
            Height = 80,
            Padding = new Padding(20, 16, 20, 8),
            Text = Lang.T("data_folder_intro"),
            ForeColor = DarkTheme.TextMuted,
            BackColor = Color.Transparent,
            Font = DarkTheme.HelpFont,
        };

        // Choice button texts and styles are set in RefreshPathDisplay, which runs on every change
        // of choice.
        _recommendedBtn = CreateChoiceButton();
        _recommendedBtn.Click += (_, _) => SelectDefault();

        _customBtn = CreateChoiceButton();
        _customBtn.Click += (_, _) => BrowseForFolder();

        var choices = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Padding = new Padding(20, 12, 20, 12),
            BackColor = DarkTheme.Background,
        };
        choices.Controls.Add(_recommendedBtn);
        choices.Controls.Add(_customBtn);

        _effectiveNote = new Label
        {
            AutoSize = false,
            Dock = DockStyle.Top,
            Height = 44,
            Padding = new Padding(20, 0, 20, 0),
            ForeColor = DarkTheme.TextPrimary,
            BackColor = Color.Transparent,
            Font = DarkTheme.UiFont,
        };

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

        _continue = new Button
        {
            Text = Lang.T("data_folder_continue"),
            AutoSize = false,
            Size = new Size(136, 38),
        };
        // Primary styling hooks EnabledChanged, so when RefreshPathDisplay toggles Enabled the
        // button switches to its disabled colors as well.
        DarkTheme.StyleButton(_continue, DarkTheme.ButtonKind.Primary);
        _continue.Click += (_, _) => TryContinue();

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
        // Setting Cancel before Close lets the FormClosing handler allow this close.
        _back.Click += (_, _) =>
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
            BackColor = DarkTheme.Background,
        };
        footer.Controls.Add(_continue);
        // Back is still created when not allowed, so OnLangChanged can set its text, but it is
        // never placed in the footer.
        if (allowBack)
            footer.Controls.Add(_back);

        // Docked controls lay out in reverse order of adding, so the Fill panel is added first
        // (docked last, into the space left), then the footer, and the Top-docked labels last;
        // _intro therefore ends up on top. Changing this order changes the layout.
        ContentPanel.Controls.Add(choices);
        ContentPanel.Controls.Add(footer);
        ContentPanel.Controls.Add(_spaceLabel);
        ContentPanel.Controls.Add(_effectiveNote);
        ContentPanel.Controls.Add(_intro);

        FormClosing += (_, e) =>
        {
            // Any close without OK or Cancel, such as Alt+F4, is refused, so the dialog can only
            // be left through Continue or Back. With no Back, Cancel comes only from the framework
            // (Alt+F4 on a modal dialog), so it is refused too.
            if (DialogResult is not (DialogResult.OK or DialogResult.Cancel)
                || (DialogResult == DialogResult.Cancel && !allowBack))
                e.Cancel = true;
        };

        // Language changes re-text the form; Dispose removes this handler so the event no longer
        // holds the form.
        Lang.Changed += OnLangChanged;
        // Free space and writability are checked again when the form is shown; the constructor
        // call below fills the texts beforehand.
        Shown += (_, _) => RefreshPathDisplay();

        RefreshPathDisplay();
    }

    private static Button CreateChoiceButton()
    {
        return new Button
        {
            AutoSize = false,
            Width = 512,
            Height = 56,
            Margin = new Padding(0, 0, 0, 12),
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(16, 12, 16, 12),
        };
    }

    private void SelectDefault()
    {
        _chosenPath = DataRootSettings.GetDefaultRoot();
        RefreshPathDisplay();
    }

    private void BrowseForFolder()
    {
        // The dialog opens at the default root when the choice is the default, otherwise at the
        // current choice.
        using var dialog = new FolderBrowserDialog
        {
            Description = Lang.T("data_folder_browse_hint"),
            UseDescriptionForTitle = true,
            SelectedPath = DataRootSettings.IsDefaultRoot(_chosenPath)
                ? DataRootSettings.GetDefaultRoot()
                : _chosenPath,
            ShowNewFolderButton = true,
        };

        // Cancelling or getting a blank path leaves the current choice as it was.
        if (dialog.ShowDialog(this) != DialogResult.OK || string.IsNullOrWhiteSpace(dialog.SelectedPath))
            return;

        _chosenPath = dialog.SelectedPath;
        RefreshPathDisplay();
    }

    private void RefreshPathDisplay()
    {
        bool isDefault = DataRootSettings.IsDefaultRoot(_chosenPath);
        string effective = DataRootSettings.ResolveEffectiveRoot(_chosenPath);

        _recommendedBtn.Text = Lang.T("data_folder_recommended");
        _customBtn.Text = Lang.T("data_folder_browse");

        // One choice button is Primary and the other Secondary, so the active choice stands out.
        DarkTheme.StyleButton(_recommendedBtn,
            isDefault ? DarkTheme.ButtonKind.Primary : DarkTheme.ButtonKind.Secondary);
        DarkTheme.StyleButton(_customBtn,
            isDefault ? DarkTheme.ButtonKind.Secondary : DarkTheme.ButtonKind.Primary);

        _effectiveNote.Text = isDefault
            ? Lang.T("data_folder_effective_default", effective)
            : Lang.T("data_folder_effective_custom", effective);

        // Null means the free space could not be read; the label then shows an unknown-space
        // message in muted color.
        var freeBytes = DataRootSettings.TryGetFreeSpaceBytes(effective);
        if (freeBytes is null)
        {
            _spaceLabel.Text = Lang.T("data_folder_space_unknown");
            _spaceLabel.ForeColor = DarkTheme.TextMuted;
        }
        else if (freeBytes.Value < LowSpaceWarningBytes)
        {
            _spaceLabel.Text = Lang.T("data_folder_low_space", FormatGb(freeBytes.Value));
            _spaceLabel.ForeColor = DarkTheme.Warning;
        }
        else
        {
            _spaceLabel.Text = Lang.T("data_folder_free_space", FormatGb(freeBytes.Value));
            _spaceLabel.ForeColor = DarkTheme.TextMuted;
        }

        _continue.Enabled = DataRootSettings.IsWritable(effective);
    }

    private void TryContinue()
    {
        var effective = DataRootSettings.ResolveEffectiveRoot(_chosenPath);
        // Checked again at click time, since the folder's state can change after the last refresh.
        if (!DataRootSettings.IsWritable(effective))
        {
            TopmostMessageBox.Show(Lang.T("data_folder_not_writable"), Lang.T("data_folder_title"),
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        DialogResult = DialogResult.OK;
        Close();
    }

    private void OnLangChanged()
    {
        CardTitle = Lang.T("data_folder_title");
        _intro.Text = Lang.T("data_folder_intro");
        _continue.Text = Lang.T("data_folder_continue");
        _back.Text = Lang.T("wizard_back");
        RefreshPathDisplay();
    }

    /// <summary>
    /// Invariant culture gives a dot decimal separator in every locale; 12,345,678,901 bytes
    /// becomes "12.3".
    /// </summary>
    private static string FormatGb(long bytes)
        => (bytes / 1_000_000_000.0).ToString("0.0", CultureInfo.InvariantCulture);

    protected override void Dispose(bool disposing)
    {
        if (disposing) Lang.Changed -= OnLangChanged;
        base.Dispose(disposing);
    }
}
