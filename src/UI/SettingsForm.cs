/*
 * Settings dialog that edits the AppConfig returned by CloneConfig and keeps the config it was
 * given as _hostConfig. Each control's event handler writes directly into _workingCopy. Save
 * normalizes that object and hands it out through ConfigSaved; it does not write to disk itself.
 * Language choices take effect at once through the static Lang service, and the host config's
 * language is restored when the form closes. Support, referral and billing data come from
 * background calls that post their results back with BeginInvoke. The _suppressPerfOverride flag
 * tells programmatic combo changes apart from user picks, which mark hardware suggestions as
 * overridden.
 */
using SELVILOR.App.Config;
using SELVILOR.App.Core;
using SELVILOR.App.Hotkeys;
using SELVILOR.App.Localization;
using SELVILOR.App.Services;

namespace SELVILOR.App.UI;

public sealed class SettingsForm : DarkCardForm
{
    /// <summary>
    /// Left indent, in pixels, for section content rows. It is also the top gap above each section
    /// header.
    /// </summary>
    private const int ContentIndentPx = 20;
    /// <summary>
    /// Evaluates to 500 - 2 * 20 = 460 pixels. It is used as a MaximumSize width so AutoSize labels
    /// wrap instead of growing sideways.
    /// </summary>
    private const int WrapWidthPx = 500 - 2 * ContentIndentPx;

    /// <summary>
    /// The object every control edits. ReloadFromConfig replaces it wholesale, and ConfigSaved
    /// passes this same instance out on Save and after a local AI download.
    /// </summary>
    private AppConfig _workingCopy;
    /// <summary>
    /// The config as last handed in. It supplies the language restored on close, it is saved when
    /// the referral link is copied, and the rating form receives it.
    /// </summary>
    private AppConfig _hostConfig;
    private readonly ConfigService _configService;
    /// <summary>
    /// Registries of controls whose text ApplyLanguage re-reads from Lang, each paired with its
    /// language key; controls start with empty text until then.
    /// </summary>
    private readonly List<(Label Label, string LangKey)> _headerLabels = [];
    private readonly List<(Label Label, string LangKey)> _rowLabels = [];
    private readonly List<(CheckBox Box, string LangKey)> _checkLabels = [];
    /// <summary>
    /// Keyed by profile id; ApplyLanguage relabels each entry with Lang.ProfileName.
    /// </summary>
    private readonly Dictionary<string, Label> _profileLabels = [];

    private LanguagePickerControl _langPicker = null!;
    private Label _hardwareTierLabel = null!;
    private Button _remeasureHardwareBtn = null!;
    private Label _whisperProfileValue = null!;
    private ComboBox _cloudModelBox = null!;
    private Label _whisperProfileLabel = null!;
    private Label _cloudModelLabel = null!;
    private Label? _pipelineStatusHint;
    /// <summary>
    /// True while code, not the user, changes the model combos. Their SelectedIndexChanged handlers
    /// return early in that case, so only real user picks set UserOverrodeSuggestions.
    /// </summary>
    private bool _suppressPerfOverride;
    /// <summary>
    /// Re-entry guard for OpenCustomerPortal while its background billing call is running.
    /// </summary>
    private bool _portalOpening;
    private Button _saveBtn = null!;
    private Button _cancelBtn = null!;
    private Button _legalBtn = null!;
    private CheckBox _startupCheck = null!;
    private CheckBox _showResultPanelCheck = null!;
    private CheckBox _autoPasteCheck = null!;
    private CheckBox _keepLastRecordingCheck = null!;
    private CheckBox _showInTaskbarCheck = null!;
    private ComboBox _overlayScaleBox = null!;
    private Label _overlayScaleLabel = null!;
    private CheckBox _aiTranslateCheck = null!;
    private Label _aiTranslateNoteLabel = null!;
    private Label _aiBackendValue = null!;
    private ComboBox _localModelBox = null!;
    private Label _aiStyleValue = null!;
    private Label _aiBackendLabel = null!;
    private Label _localModelLabel = null!;
    private Label _aiStyleLabel = null!;
    private Button? _localLlmDownloadBtn;
    private Label? _localLlmDownloadHint;
    private readonly List<(Button Button, string LangKey)> _legalButtons = [];
    private Label? _legalStatusLabel;
    private Button? _legalLocalCopyBtn;
    private DarkCheckBox? _marketingOptOutCheck;
    private Label? _uiLanguageHeaderLabel;
    private Label? _supportIdValueLabel;
    private CopyIconButton? _supportIdCopyBtn;
    private Label? _supportPlanLabel;
    private Label? _supportTrialLabel;
    private Button? _manageSubscriptionBtn;
    private Button? _existingSubscriptionBtn;
    private Button? _helpFeedbackBtn;
    private Label? _referralBodyLabel;
    private Label? _referralCounterLabel;
    private Label? _referralStatusLabel;
    private Button? _referralCopyBtn;
    /// <summary>
    /// Set through SetHardwareProbing. It disables the remeasure and local AI download buttons and
    /// switches the tier and hint labels to probing text.
    /// </summary>
    private bool _hardwareProbing;

    /// <summary>
    /// Raised with the working-copy instance itself. The form does not persist it, so the
    /// subscriber decides what to store.
    /// </summary>
    public event Action<AppConfig>? ConfigSaved;

    /// <summary>
    /// Builds the layout top to bottom by passing one row counter through the Add* helpers.
    /// Syncing, AI visibility and language text run last so that every field they touch has already
    /// been assigned.
    /// </summary>
    public SettingsForm(AppConfig config, ConfigService configService)
    {
        _configService = configService;
        _hostConfig = config;
        _workingCopy = CloneConfig(config);
        // Normalizing right after cloning means the controls below start from corrected values,
        // such as the fixed ASR model and a resolved runtime profile.
        NormalizeWorkingCopyFields();

        // Switches the global language to the config's choice. OnFormClosed switches it back to
        // _hostConfig's language.
        Lang.Set(_workingCopy.Ui.Language);

        CardTitle = Lang.T("settings_title");
        Width = 560;
        Height = 720;

        MinimumSize = new Size(520, 700);

        // Lang.Changed is a static event, so this subscription keeps the form reachable until
        // Dispose removes it.
        Lang.Changed += OnLangChanged;

        var buttonBar = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 56,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(16, 12, 16, 12),
            BackColor = DarkTheme.Background
        };

        var buttonRule = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 1,
            BackColor = DarkTheme.Hairline
        };

        // Save uses DialogResult.None, so clicking it runs Save without closing the dialog. Cancel
        // closes both through DialogResult.Cancel and through its Click handler.
        _saveBtn = new Button { DialogResult = DialogResult.None, Width = 100, Height = 32 };
        _cancelBtn = new Button { DialogResult = DialogResult.Cancel, Width = 100, Height = 32 };
        _legalBtn = new Button { Width = 100, Height = 32, Text = Lang.T("settings_legal_notices") };

        _saveBtn.Click += (_, _) => Save();
        _cancelBtn.Click += (_, _) => Close();
        _legalBtn.Click += (_, _) => OpenLegalNotices();

        DarkTheme.StyleButton(_saveBtn, DarkTheme.ButtonKind.Primary);
        DarkTheme.StyleButton(_cancelBtn, DarkTheme.ButtonKind.Secondary);
        DarkTheme.StyleButton(_legalBtn, DarkTheme.ButtonKind.Secondary);

        // With RightToLeft flow the first-added control sits at the right edge: Cancel ends up
        // rightmost, Save to its left, then the legal notices button.
        buttonBar.Controls.Add(_cancelBtn);
        buttonBar.Controls.Add(_saveBtn);
        buttonBar.Controls.Add(_legalBtn);

        _langPicker = new LanguagePickerControl();
        _langPicker.SetLanguage(_workingCopy.Ui.Language);
        // Picking a language changes the working copy and the live Lang language together, then
        // the pipeline status labels are read again in the new language.
        _langPicker.LanguageChanged += lang =>
        {
            _workingCopy.Ui.Language = lang;
            Lang.Set(lang);
            RefreshPipelineStatusLabels();
        };

        // Two-column grid in which labels take 40% and controls 60%; full-width rows span both
        // columns. AutoScroll lets the content scroll inside the fixed window height.
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            Padding = new Padding(16, 12, 16, 36),
            AutoScroll = true
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 60));

        // Row cursor shared by every Add* helper through ref. Each helper places its content at
        // the current index and advances it by one.
        var row = 0;
        AddLanguageSection(layout, ref row, _langPicker);

        AddHeader(layout, ref row, "settings_startup_header");
        // Each checkbox writes its state into the working copy on every change and registers its
        // language key. Its Text stays empty until ApplyLanguage runs.
        _startupCheck = new DarkCheckBox
        {
            Checked = _workingCopy.Startup.RunAtWindowsStartup,
            AutoSize = true,
            Margin = new Padding(0, 4, 0, 0)
        };
        _startupCheck.CheckedChanged += (_, _) =>
            _workingCopy.Startup.RunAtWindowsStartup = _startupCheck.Checked;
        _checkLabels.Add((_startupCheck, "settings_startup_check"));
        AddIndentedControlRow(layout, ref row, _startupCheck, 4);

        _showResultPanelCheck = new DarkCheckBox
        {
            Checked = _workingCopy.Output.ShowResultPanelAfterDictation,
            AutoSize = true,
            Margin = new Padding(0, 4, 0, 0)
        };
        _showResultPanelCheck.CheckedChanged += (_, _) =>
            _workingCopy.Output.ShowResultPanelAfterDictation = _showResultPanelCheck.Checked;
        _checkLabels.Add((_showResultPanelCheck, "settings_show_result_panel"));
        AddIndentedControlRow(layout, ref row, _showResultPanelCheck, 4);

        _autoPasteCheck = new DarkCheckBox
        {
            Checked = _workingCopy.Output.AutoPasteAfterDictation,
            AutoSize = true,
            Margin = new Padding(0, 4, 0, 0)
        };
        _autoPasteCheck.CheckedChanged += (_, _) =>
            _workingCopy.Output.AutoPasteAfterDictation = _autoPasteCheck.Checked;
        _checkLabels.Add((_autoPasteCheck, "settings_auto_paste"));
        AddIndentedControlRow(layout, ref row, _autoPasteCheck, 4);

        _keepLastRecordingCheck = new DarkCheckBox
        {
            Checked = _workingCopy.Output.KeepLastRecording,
            AutoSize = true,
            Margin = new Padding(0, 4, 0, 0)
        };
        _keepLastRecordingCheck.CheckedChanged += (_, _) =>
            _workingCopy.Output.KeepLastRecording = _keepLastRecordingCheck.Checked;
        _checkLabels.Add((_keepLastRecordingCheck, "settings_keep_last_recording"));
        AddIndentedControlRow(layout, ref row, _keepLastRecordingCheck, 4);

        _showInTaskbarCheck = new DarkCheckBox
        {
            Checked = _workingCopy.Ui.Overlay.ShowInTaskbar,
            AutoSize = true,
            Margin = new Padding(0, 4, 0, 0)
        };
        _showInTaskbarCheck.CheckedChanged += (_, _) =>
            _workingCopy.Ui.Overlay.ShowInTaskbar = _showInTaskbarCheck.Checked;
        _checkLabels.Add((_showInTaskbarCheck, "settings_show_in_taskbar"));
        AddIndentedControlRow(layout, ref row, _showInTaskbarCheck, 4);

        _overlayScaleBox = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Width = 220,
            DropDownWidth = 260,
            Margin = new Padding(0, 2, 0, 0)
        };
        // Population selects the configured entry before the handler below is attached, so that
        // first selection writes nothing back.
        PopulateOverlayScaleCombo(_overlayScaleBox);
        _overlayScaleBox.SelectedIndexChanged += (_, _) =>
        {
            // The auto entry stores 0; each manual entry stores its percentage.
            if (_overlayScaleBox.SelectedItem is OverlayScaleItem item)
                _workingCopy.Ui.Overlay.ScalePercent = item.Percent;
        };
        _overlayScaleLabel = AddControlRow(layout, ref row, "settings_overlay_scale", _overlayScaleBox);

        // Shown as fixed text only. The actual chords are forced onto every profile by
        // ProfileHotkeyBinding.ApplyFixedKeysToAll during normalization and Save.
        var fixedHotkeyLabel = new Label
        {
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            Text = "Ctrl + Shift + Space",
            Margin = new Padding(0, 6, 0, 4)
        };
        AddControlRow(layout, ref row, "settings_recording_hotkey", fixedHotkeyLabel);

        AddHeader(layout, ref row, "settings_hardware_header");
        // AddControlRow resets this margin to (0, 2, 0, 8), so the ContentIndentPx left margin set
        // here does not survive placement.
        _hardwareTierLabel = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(WrapWidthPx, 0),
            Margin = new Padding(ContentIndentPx, 2, 0, 4)
        };
        AddControlRow(layout, ref row, "settings_hardware_detected", _hardwareTierLabel);

        _remeasureHardwareBtn = new Button
        {
            AutoSize = true,
            Margin = new Padding(ContentIndentPx, 4, 0, 8)
        };
        // Only asks the app host for a remeasure, and does nothing when AppHost.Instance is null.
        // The form's own state changes only when SetHardwareProbing or SetHardwareProbeProgress is
        // called on it.
        _remeasureHardwareBtn.Click += (_, _) => AppHost.Instance?.RequestHardwareRemeasure();
        DarkTheme.StyleButton(_remeasureHardwareBtn, DarkTheme.ButtonKind.Primary);
        AddIndentedControlRow(layout, ref row, _remeasureHardwareBtn, 8);

        AddHeader(layout, ref row, "settings_asr_header");

        // Read-only value: the speech profile is shown here, not chosen.
        _whisperProfileValue = CreatePipelineStatusLabel();
        _whisperProfileLabel = AddControlRow(layout, ref row, "settings_whisper_profile", _whisperProfileValue);

        AddHeader(layout, ref row, "settings_ai_header");

        _cloudModelBox = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Width = 280,
            DropDownWidth = 340,
            Margin = new Padding(0, 2, 0, 0)
        };
        // Ignored while _suppressPerfOverride is set. A user pick stores the model and flags
        // UserOverrodeSuggestions.
        _cloudModelBox.SelectedIndexChanged += (_, _) =>
        {
            if (_suppressPerfOverride)
                return;
            if (_cloudModelBox.SelectedItem is CloudModelItem item)
            {
                _workingCopy.Ai.CloudModel = item.Value;
                MarkPerformanceUserOverride();
            }
        };
        _cloudModelLabel = AddControlRow(layout, ref row, "settings_cloud_model", _cloudModelBox);
        // This row is built but kept hidden, and UpdateAiDependentControls and Save overwrite
        // Ai.CloudModel with one fixed id regardless of its selection.
        _cloudModelLabel.Visible = false;
        _cloudModelBox.Visible = false;

        // Backend and style are read-only status rows. Only the local model row is a chooser, and
        // it stays hidden until UpdateAiDependentControls shows it.
        AddAiBackendRow(layout, ref row);
        AddAiLocalModelRow(layout, ref row);
        AddLocalLlmDownloadRow(layout, ref row);
        AddAiStyleRow(layout, ref row);

        _pipelineStatusHint = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(WrapWidthPx, 0),
            Margin = new Padding(ContentIndentPx, 0, 0, 8),
            ForeColor = DarkTheme.TextMuted,
            Font = DarkTheme.HelpFont
        };
        AddIndentedControlRow(layout, ref row, _pipelineStatusHint, 8);

        AddSupportRow(layout, ref row);
        AddReferralRow(layout, ref row);
        AddLegalRow(layout, ref row);

        AddBottomSpacer(layout, ref row);

        // Docking is processed from the last-added control back. The button bar therefore takes
        // the bottom edge, the one-pixel rule sits above it, and the layout fills the rest.
        ContentPanel.Controls.Add(layout);
        ContentPanel.Controls.Add(buttonRule);
        ContentPanel.Controls.Add(buttonBar);

        // Catch every dynamically-added control — including panels added without
        // explicit styling (Support/Legal/Referral rows, status hints) — so nothing
        // falls back to system-default colors.
        DarkTheme.ApplyRecursive(ContentPanel.Controls);

        // Set again after the recursive pass, which walks these same controls.
        layout.BackColor = DarkTheme.Background;
        buttonRule.BackColor = DarkTheme.Hairline;

        foreach (var pair in _headerLabels)
            DarkTheme.StyleHeaderLabel(pair.Label);
        if (_uiLanguageHeaderLabel != null)
            DarkTheme.StyleHeaderLabel(_uiLanguageHeaderLabel);

        // Final pass once every field exists: checkbox states, combo selections, AI visibility,
        // all translated text and the hardware label.
        SyncAllControlsFromWorkingCopy();
        UpdateAiDependentControls();
        ApplyLanguage();
        UpdateHardwareTierLabel();
        if (_remeasureHardwareBtn != null)
            _remeasureHardwareBtn.Text = Lang.T("settings_remeasure_hardware");
        // Waits for Shown so the window handle exists by the time the background support refresh
        // returns and calls BeginInvoke.
        Shown += (_, _) => RefreshSupportFromServer();
    }

    /// <summary>
    /// Brings the working copy to values the form can display. The ASR model is always set to one
    /// fixed id; profile, model and backend strings are normalized; and fixed hotkeys are applied
    /// to every profile. It runs after each clone, during Save and after a local AI download, so it
    /// is applied repeatedly to the same object.
    /// </summary>
    private void NormalizeWorkingCopyFields()
    {
        _workingCopy.Engine.Asr.Model = "large-v3-turbo-q8_0";
        _workingCopy.Engine.Asr.Performance.SpeedProfile = WhisperProfileDefaults.NormalizeSelection(
            _workingCopy.Engine.Asr.Performance.SpeedProfile);
        _workingCopy.Ai.CloudModel = CloudModelDefaults.Normalize(_workingCopy.Ai.CloudModel);
        _workingCopy.Ai.LocalModel = LocalLlmModelCatalog.NormalizeId(_workingCopy.Ai.LocalModel);
        _workingCopy.Ai.Backend = AiBackendMode.Normalize(_workingCopy.Ai.Backend);

        var hardware = _workingCopy.Engine.Hardware;
        hardware.RuntimeProfile = RuntimeProfileResolver.MigrateRuntimeProfileStorage(hardware.RuntimeProfile);
        // An 'auto' runtime profile is replaced by the resolved default only once a tier has been
        // detected. While the tier is still 'unknown', it stays 'auto'.
        if (hardware.RuntimeProfile == "auto" && HardwareBenchDisplay.PolicyDetectedTier(hardware) != "unknown")
            hardware.RuntimeProfile = RuntimeProfileResolver.ResolveRuntimeProfileDefault(hardware);

        ProfileHotkeyBinding.ApplyFixedKeysToAll(_workingCopy.Hotkeys.Profiles);
    }

    /// <summary>
    /// Pushes the working copy into every control. Programmatic changes fire the controls' change
    /// handlers, so the suppression flag is held for the whole pass and cleared in finally even if
    /// a step throws. The checkbox handlers simply write back the value they were just given.
    /// </summary>
    private void SyncAllControlsFromWorkingCopy()
    {
        _suppressPerfOverride = true;
        try
        {
            if (_startupCheck != null)
                _startupCheck.Checked = _workingCopy.Startup.RunAtWindowsStartup;
            if (_marketingOptOutCheck != null)
                _marketingOptOutCheck.Checked = _workingCopy.Legal.MarketingOptOut;
            UpdateLegalSection();
            if (_showResultPanelCheck != null)
                _showResultPanelCheck.Checked = _workingCopy.Output.ShowResultPanelAfterDictation;
            if (_autoPasteCheck != null)
                _autoPasteCheck.Checked = _workingCopy.Output.AutoPasteAfterDictation;
            if (_keepLastRecordingCheck != null)
                _keepLastRecordingCheck.Checked = _workingCopy.Output.KeepLastRecording;
            if (_showInTaskbarCheck != null)
                _showInTaskbarCheck.Checked = _workingCopy.Ui.Overlay.ShowInTaskbar;
            if (_overlayScaleBox != null)
                PopulateOverlayScaleCombo(_overlayScaleBox);

            PopulateCloudModelCombo(_cloudModelBox);
            PopulateLocalModelCombo(_localModelBox);
            RefreshPipelineStatusLabels();
            UpdateHardwareTierLabel();
        }
        finally
        {
            _suppressPerfOverride = false;
        }
    }

    /// <summary>
    /// Cloud transcription needs the AI pipeline. When the speech profile is the cloud-light one,
    /// AI is switched on and the backend is forced to 'cloud'; any other profile leaves AI settings
    /// untouched.
    /// </summary>
    private void EnforceCloudTranscribeAiDependency()
    {
        if (!WhisperProfileDefaults.IsCloudLight(_workingCopy.Engine.Asr.Performance.SpeedProfile))
            return;
        AiFeature.SetAiEnabled(_workingCopy, true);
        _workingCopy.Ai.Backend = "cloud";
    }

    /// <summary>
    /// Builds one full-width block with two rows: the translate checkbox on top and a muted note
    /// below it, indented 22 pixels. Toggling updates the working copy through AiFeature and then
    /// re-evaluates the dependent controls.
    /// </summary>
    private void AddAiTranslateRow(TableLayoutPanel layout, ref int row)
    {
        EnsureRow(layout, row);
        var panel = new TableLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 1,
            RowCount = 2,
            Dock = DockStyle.Fill,
            Margin = new Padding(ContentIndentPx, 2, 0, 4),
            Padding = Padding.Empty
        };
        panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        _aiTranslateCheck = new DarkCheckBox
        {
            Checked = _workingCopy.Ai.TranslateEnabled,
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 0)
        };
        _aiTranslateCheck.CheckedChanged += (_, _) =>
        {
            AiFeature.SetTranslateEnabled(_workingCopy, _aiTranslateCheck.Checked);
            UpdateAiDependentControls();
        };
        _checkLabels.Add((_aiTranslateCheck, "settings_ai_translate"));

        _aiTranslateNoteLabel = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(WrapWidthPx, 0),
            Margin = new Padding(22, 0, 0, 0),
            ForeColor = DarkTheme.TextMuted
        };
        _rowLabels.Add((_aiTranslateNoteLabel, "settings_ai_translate_note"));

        panel.Controls.Add(_aiTranslateCheck, 0, 0);
        panel.Controls.Add(_aiTranslateNoteLabel, 0, 1);
        layout.Controls.Add(panel, 0, row);
        layout.SetColumnSpan(panel, 2);
        row++;
    }

    private void AddAiBackendRow(TableLayoutPanel layout, ref int row)
    {
        _aiBackendValue = CreatePipelineStatusLabel();
        _aiBackendLabel = AddControlRow(layout, ref row, "settings_ai_backend", _aiBackendValue);
    }

    private void AddAiLocalModelRow(TableLayoutPanel layout, ref int row)
    {
        _localModelBox = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Width = 280,
            DropDownWidth = 340,
            Margin = new Padding(0, 2, 0, 0)
        };
        PopulateLocalModelCombo(_localModelBox);
        _localModelBox.SelectedIndexChanged += (_, _) =>
        {
            if (_suppressPerfOverride)
                return;
            if (_localModelBox.SelectedItem is LocalModelItem item)
            {
                _workingCopy.Ai.LocalModel = item.Value;
                MarkPerformanceUserOverride();
            }
        };
        _localModelLabel = AddControlRow(layout, ref row, "settings_local_model", _localModelBox);
        _localModelLabel.Visible = false;
        _localModelBox.Visible = false;
    }

    private void AddLocalLlmDownloadRow(TableLayoutPanel layout, ref int row)
    {
        _localLlmDownloadHint = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(WrapWidthPx, 0),
            Margin = new Padding(ContentIndentPx, 2, 0, 4),
            ForeColor = DarkTheme.TextMuted,
            Font = DarkTheme.HelpFont,
            Visible = false
        };
        AddIndentedControlRow(layout, ref row, _localLlmDownloadHint, 4);

        _localLlmDownloadBtn = new Button
        {
            AutoSize = true,
            Margin = new Padding(ContentIndentPx, 0, 0, 6),
            Visible = false
        };
        _localLlmDownloadBtn.Click += (_, _) => DownloadLocalLlm();
        DarkTheme.StyleButton(_localLlmDownloadBtn, DarkTheme.ButtonKind.Secondary);
        AddIndentedControlRow(layout, ref row, _localLlmDownloadBtn, 8);
    }

    /// <summary>
    /// Has three outcomes. When CanOfferLocalAiEnable holds, only the opt-in flag is set. When a
    /// download can be offered, the user must confirm it and the bootstrap must succeed. Otherwise,
    /// or on refusal or failure, nothing more happens. On success the config is normalized, the
    /// controls are resynced and ConfigSaved is raised at once, so the host receives the opt-in
    /// without the Save button.
    /// </summary>
    private void DownloadLocalLlm()
    {
        if (LocalLlmAvailability.CanOfferLocalAiEnable(_workingCopy))
            _workingCopy.Ai.LocalLlmOptIn = true;
        else if (!LocalLlmAvailability.CanOfferLocalModelDownload(_workingCopy) || !TryConfirmAndDownloadLocalLlm())
            return;

        NormalizeWorkingCopyFields();
        SyncAllControlsFromWorkingCopy();
        UpdateAiDependentControls();
        ConfigSaved?.Invoke(_workingCopy);
    }

    /// <summary>
    /// The opt-in flag is set before the bootstrap form, which receives the same working copy, is
    /// started. If the bootstrap reports failure the method returns false, the flag remains true in
    /// the working copy, and the caller raises no ConfigSaved.
    /// </summary>
    private bool TryConfirmAndDownloadLocalLlm()
    {
        using var confirm = new LocalAiDownloadConfirmForm(_workingCopy);
        if (confirm.ShowDialog(this) != DialogResult.OK)
            return false;

        _workingCopy.Ai.LocalLlmOptIn = true;
        using var bootstrap = new FirstRunBootstrapForm(_workingCopy);
        bootstrap.StartBootstrap();
        bootstrap.ShowDialog(this);
        if (!bootstrap.Success)
            return false;

        _workingCopy.Ai.LocalLlmOptIn = true;
        return true;
    }

    /// <summary>
    /// Builds the plan, trial or expiry, support id with copy button, two subscription buttons that
    /// start hidden, contact text and help button. UpdateSupportSection fills in the texts and
    /// decides visibility from the stored license profile.
    /// </summary>
    private void AddSupportRow(TableLayoutPanel layout, ref int row)
    {
        AddHeader(layout, ref row, "settings_support_header");

        _supportPlanLabel = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(WrapWidthPx, 0),
            Margin = new Padding(ContentIndentPx, 0, 0, 2),
            ForeColor = DarkTheme.TextMuted,
            BackColor = Color.Transparent
        };
        AddIndentedControlRow(layout, ref row, _supportPlanLabel, 2);

        _supportTrialLabel = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(WrapWidthPx, 0),
            Margin = new Padding(ContentIndentPx, 0, 0, 2),
            ForeColor = DarkTheme.TextMuted,
            BackColor = Color.Transparent,
            Visible = false
        };
        AddIndentedControlRow(layout, ref row, _supportTrialLabel, 2);

        _supportIdValueLabel = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(WrapWidthPx, 0),
            Margin = new Padding(ContentIndentPx, 0, 0, 2),
            ForeColor = DarkTheme.TextMuted,
            BackColor = Color.Transparent
        };
        _supportIdCopyBtn = new CopyIconButton(Lang.T("support_id_copy"));
        var idRow = new FlowLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = false,
            FlowDirection = FlowDirection.LeftToRight,
            Margin = Padding.Empty,
            Padding = Padding.Empty,
            BackColor = Color.Transparent
        };
        idRow.Controls.Add(_supportIdValueLabel);
        idRow.Controls.Add(_supportIdCopyBtn);
        AddIndentedControlRow(layout, ref row, idRow, 2);

        _manageSubscriptionBtn = new Button
        {
            AutoSize = true,
            Height = 32,
            Margin = new Padding(ContentIndentPx, 4, 0, 8),
            Visible = false
        };
        _manageSubscriptionBtn.Click += (_, _) => OpenCustomerPortal();
        DarkTheme.StyleButton(_manageSubscriptionBtn, DarkTheme.ButtonKind.Secondary);
        AddIndentedControlRow(layout, ref row, _manageSubscriptionBtn, 8);

        _existingSubscriptionBtn = new Button
        {
            AutoSize = true,
            Height = 32,
            Margin = new Padding(ContentIndentPx, 4, 0, 8),
            Visible = false
        };
        _existingSubscriptionBtn.Click += (_, _) => OpenExistingSubscription();
        DarkTheme.StyleButton(_existingSubscriptionBtn, DarkTheme.ButtonKind.Secondary);
        AddIndentedControlRow(layout, ref row, _existingSubscriptionBtn, 8);

        var supportContact = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(WrapWidthPx, 0),
            Margin = new Padding(ContentIndentPx, 0, 0, 8),
            ForeColor = DarkTheme.TextMuted,
            BackColor = Color.Transparent
        };
        _rowLabels.Add((supportContact, "settings_support_contact"));
        AddIndentedControlRow(layout, ref row, supportContact, 2);

        _helpFeedbackBtn = new Button
        {
            AutoSize = true,
            Height = 32,
            Margin = new Padding(ContentIndentPx, 0, 0, 8),
            Text = Lang.T("settings_support_help_feedback"),
            UseMnemonic = false
        };
        _helpFeedbackBtn.Click += (_, _) => OpenHelpFeedback();
        DarkTheme.StyleButton(_helpFeedbackBtn, DarkTheme.ButtonKind.Primary);
        AddIndentedControlRow(layout, ref row, _helpFeedbackBtn, 8);

        UpdateSupportSection();
    }

    private void AddReferralRow(TableLayoutPanel layout, ref int row)
    {
        AddHeader(layout, ref row, "settings_referral_header");

        var card = new DarkAccentCardPanel
        {
            Margin = new Padding(ContentIndentPx, 2, 0, 4),
            Padding = new Padding(14, 12, 14, 14)
        };
        // Evaluates to 432 pixels: 500, minus twice the card's 14-pixel side padding, minus twice
        // ContentIndentPx (20).
        const int referralWrapWidthPx = 500 - 2 * 14 - 2 * ContentIndentPx;

        _referralBodyLabel = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(referralWrapWidthPx, 0),
            Margin = new Padding(0, 0, 0, 8),
            ForeColor = DarkTheme.TextPrimary,
            BackColor = Color.Transparent
        };
        card.Controls.Add(_referralBodyLabel);

        _referralCounterLabel = new Label
        {
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 2),
            ForeColor = DarkTheme.TextPrimary,
            BackColor = Color.Transparent,
            Font = DarkTheme.HeaderFont
        };
        card.Controls.Add(_referralCounterLabel);

        _referralStatusLabel = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(referralWrapWidthPx, 0),
            Margin = new Padding(0, 2, 0, 0),
            ForeColor = DarkTheme.TextMuted,
            BackColor = Color.Transparent,
            Visible = false
        };
        card.Controls.Add(_referralStatusLabel);

        _referralCopyBtn = new Button
        {
            AutoSize = true,
            Height = 32,
            Margin = new Padding(0, 10, 0, 0)
        };
        _referralCopyBtn.Click += (_, _) => CopyReferralLink();
        DarkTheme.StyleButton(_referralCopyBtn, DarkTheme.ButtonKind.Primary);
        card.Controls.Add(_referralCopyBtn);

        AddIndentedControlRow(layout, ref row, card, 8);
        // Local values are shown first, and the server refresh may replace them later. The refresh
        // starts during construction, so a reply that arrives before the window handle exists is
        // dropped.
        UpdateReferralSection();
        RefreshReferralFromServer();
    }

    private void AddLegalRow(TableLayoutPanel layout, ref int row)
    {
        AddHeader(layout, ref row, "settings_legal_header");

        _legalStatusLabel = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(WrapWidthPx, 0),
            Margin = new Padding(ContentIndentPx, 0, 0, 4),
            ForeColor = DarkTheme.TextMuted,
            BackColor = Color.Transparent
        };
        AddIndentedControlRow(layout, ref row, _legalStatusLabel, 6);

        var linksHost = new FlowLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = true,
            MaximumSize = new Size(WrapWidthPx, 0),
            Margin = new Padding(ContentIndentPx, 0, 0, 0),
            BackColor = Color.Transparent
        };

        // Each button records its language key in _legalButtons, and UpdateLegalSection sets the
        // texts, so none are set here.
        AddLegalButton(linksHost, "legal_accept_eula_title", () => ShowLegalDocument(LegalDocumentKind.Eula, "legal_accept_eula_title"));
        AddLegalButton(linksHost, "legal_accept_privacy_title", () => ShowLegalDocument(LegalDocumentKind.Privacy, "legal_accept_privacy_title"));
        AddLegalButton(linksHost, "legal_accept_third_party_title", () => ShowLegalDocument(LegalDocumentKind.ThirdParty, "legal_accept_third_party_title"));
        AddLegalButton(linksHost, "settings_legal_open_web", OpenLegalWebsite);
        // Only this button is kept, because its visibility depends on whether an accepted local
        // copy folder exists.
        _legalLocalCopyBtn = AddLegalButton(linksHost, "settings_legal_open_local", OpenAcceptedLocalCopy);
        AddIndentedControlRow(layout, ref row, linksHost, 6);

        _marketingOptOutCheck = new DarkCheckBox
        {
            Checked = _workingCopy.Legal.MarketingOptOut,
            AutoSize = true,
            Margin = new Padding(0, 4, 0, 0)
        };
        _marketingOptOutCheck.CheckedChanged += (_, _) =>
            _workingCopy.Legal.MarketingOptOut = _marketingOptOutCheck.Checked;
        _checkLabels.Add((_marketingOptOutCheck, "settings_legal_marketing_opt_out"));
        AddIndentedControlRow(layout, ref row, _marketingOptOutCheck, 8);

        UpdateLegalSection();
    }

    private Button AddLegalButton(FlowLayoutPanel host, string langKey, Action onClick)
    {
        var button = new Button
        {
            AutoSize = true,
            Height = 28,
            Margin = new Padding(0, 0, 8, 8)
        };
        button.Click += (_, _) => onClick();
        DarkTheme.StyleButton(button, DarkTheme.ButtonKind.Secondary);
        _legalButtons.Add((button, langKey));
        host.Controls.Add(button);
        return button;
    }

    /// <summary>
    /// Relabels the legal buttons and shows the local-copy button only when AcceptedCopyFolder
    /// returns a folder, then writes the status. An empty EULA version means nothing was accepted.
    /// Otherwise the versions line uses '-' for a missing privacy or third-party version, and an
    /// acceptance time, when present, goes on a line above it.
    /// </summary>
    private void UpdateLegalSection()
    {
        foreach (var pair in _legalButtons)
            pair.Button.Text = Lang.T(pair.LangKey);
        if (_legalLocalCopyBtn != null)
            _legalLocalCopyBtn.Visible = LegalDocuments.AcceptedCopyFolder(_workingCopy.Legal) != null;

        if (_legalStatusLabel == null)
            return;
        var legal = _workingCopy.Legal;
        if (string.IsNullOrWhiteSpace(legal.EulaVersion))
        {
            _legalStatusLabel.Text = Lang.T("settings_legal_status_none");
            return;
        }

        var versions = Lang.T(
            "settings_legal_versions",
            legal.EulaVersion,
            legal.PrivacyVersion ?? "-",
            legal.ThirdPartyVersion ?? "-");
        _legalStatusLabel.Text = legal.AcceptedAtUtc is { } acceptedAtUtc
            ? Lang.T("settings_legal_accepted_at", FormatLegalAcceptedAt(acceptedAtUtc)) + Environment.NewLine + versions
            : versions;
    }

    /// <summary>
    /// Converts to local time. A Hungarian UI uses the hu-HU culture with a year-first pattern;
    /// every other language uses en-US with a month-first pattern. Both use a 24-hour clock.
    /// </summary>
    private static string FormatLegalAcceptedAt(DateTimeOffset acceptedAtUtc)
    {
        var local = acceptedAtUtc.ToLocalTime();
        if (!string.Equals(Lang.Current, "hu", StringComparison.OrdinalIgnoreCase))
            return local.ToString("MMMM d, yyyy HH:mm", System.Globalization.CultureInfo.GetCultureInfo("en-US"));
        var hungarian = new System.Globalization.CultureInfo("hu-HU");
        return local.ToString("yyyy. MMMM d. HH:mm", hungarian);
    }

    /// <summary>
    /// Modal viewer in the working copy's UI language, so a language picked but not yet saved is
    /// used.
    /// </summary>
    private void ShowLegalDocument(LegalDocumentKind kind, string titleKey)
    {
        using var form = new LegalDocumentViewerForm(kind, _workingCopy.Ui.Language, Lang.T(titleKey));
        form.ShowDialog(this);
    }

    /// <summary>
    /// UseShellExecute passes the URL to the shell's registered handler. A failure to start it is
    /// only logged.
    /// </summary>
    private void OpenLegalWebsite()
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(LegalDocuments.AcceptedVersionWebUrl(_workingCopy.Legal))
            {
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Could not open legal website: " + ex.Message);
        }
    }

    /// <summary>
    /// Opens the folder through the shell. It returns silently when no folder is recorded and logs
    /// any start failure.
    /// </summary>
    private void OpenAcceptedLocalCopy()
    {
        var folder = LegalDocuments.AcceptedCopyFolder(_workingCopy.Legal);
        if (folder == null)
            return;
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(folder)
            {
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Could not open accepted legal copy: " + ex.Message);
        }
    }

    /// <summary>
    /// Does nothing without a support id. The flag goes into both configs, and _hostConfig is saved
    /// through ConfigService right away, so the flag persists even if the dialog is then closed
    /// without Save. Any exception from the clipboard or the save is swallowed, and the button text
    /// is then not updated.
    /// </summary>
    private void CopyReferralLink()
    {
        var profile = UserLicenseStore.LoadProfile();
        var id = profile.SupportId?.Trim();
        if (string.IsNullOrWhiteSpace(id))
            return;
        try
        {
            System.Windows.Forms.Clipboard.SetText("https://garrira.example/?ref=" + id);
            _workingCopy.Referral.LinkCopied = true;
            _hostConfig.Referral.LinkCopied = true;
            _configService.Save(_hostConfig);
            if (_referralCopyBtn != null)
                _referralCopyBtn.Text = Lang.T("referral_copied");
            UpdateReferralSection();
        }
        catch
        {
            /* clipboard unavailable */
        }
    }

    private void RefreshReferralFromServer()
    {
        // The background call receives the object returned by CloneConfig, not _workingCopy, which
        // the UI thread keeps editing.
        var cfgSnapshot = CloneConfig(_workingCopy);
        Task.Run(() =>
        {
            if (!EntitlementClient.TryGetReferralMe(cfgSnapshot, out var status) || status == null)
                return;
            // Disposed or handle-less forms are skipped. The ObjectDisposedException catch covers
            // a close that happens between this check and BeginInvoke.
            if (IsDisposed || !IsHandleCreated)
                return;
            try
            {
                // Runs on the UI thread. It stores the qualified count for later display, marks
                // the reward as celebrated once the server reports it granted, and redraws with
                // the server's numbers. Only the working copy changes, so these values last only
                // if the settings are saved.
                BeginInvoke(() =>
                {
                    _workingCopy.Referral.LastSeenQualified = status.Qualified;
                    if (status.RewardGranted)
                        _workingCopy.Referral.RewardCelebrated = true;
                    UpdateReferralSection(status);
                });
            }
            catch (ObjectDisposedException)
            {
                /* form closed */
            }
        });
    }

    /// <summary>
    /// Uses server data when a status is passed in, and stored working-copy values otherwise.
    /// </summary>
    private void UpdateReferralSection(ReferralMeResponse? status = null)
    {
        if (_referralBodyLabel != null)
            _referralBodyLabel.Text = Lang.T("referral_intro");

        // Required falls back to 2 when there is no status or the server sends zero or less.
        // Qualified falls back to LastSeenQualified and is shown as at least 0. For example, a
        // null status with LastSeenQualified 1 formats the counter with 1 and 2.
        var required = status?.Required is > 0 ? status.Required : 2;
        var qualified = status?.Qualified ?? _workingCopy.Referral.LastSeenQualified;
        if (_referralCounterLabel != null)
            _referralCounterLabel.Text = string.Format(Lang.T("referral_counter"), Math.Max(0, qualified), required);

        // Status priority: granted (from the server or remembered) beats banked, and banked beats
        // shared (link copied or at least one qualified). With none of these, the label is emptied
        // and hidden.
        if (_referralStatusLabel != null)
        {
            if (status?.RewardGranted == true || _workingCopy.Referral.RewardCelebrated)
                _referralStatusLabel.Text = Lang.T("referral_granted");
            else if (status?.RewardBanked == true)
                _referralStatusLabel.Text = Lang.T("referral_banked");
            else if (_workingCopy.Referral.LinkCopied || qualified > 0)
                _referralStatusLabel.Text = Lang.T("referral_shared");
            else
                _referralStatusLabel.Text = "";
            _referralStatusLabel.Visible = _referralStatusLabel.Text.Length > 0;
        }

        // Leaves the button alone while it shows the 'copied' text set by CopyReferralLink, so a
        // redraw does not undo that confirmation.
        if (_referralCopyBtn != null && !string.Equals(_referralCopyBtn.Text, Lang.T("referral_copied"), StringComparison.Ordinal))
            _referralCopyBtn.Text = Lang.T("referral_copy");
    }

    /// <summary>
    /// Only entitlement licenses that have a key are refreshed online; all others are redrawn from
    /// the local profile. The TryResolve result is discarded because the section is redrawn from
    /// UserLicenseStore afterwards either way.
    /// </summary>
    private void RefreshSupportFromServer()
    {
        var local = UserLicenseStore.LoadProfile();
        if (!local.IsEntitlement || string.IsNullOrWhiteSpace(local.LicenseKey))
        {
            UpdateSupportSection();
            return;
        }

        var cfgSnapshot = CloneConfig(_workingCopy);
        Task.Run(() =>
        {
            _ = EntitlementClient.TryResolve(cfgSnapshot, out _);
            if (IsDisposed || !IsHandleCreated)
                return;
            try
            {
                BeginInvoke(UpdateSupportSection);
            }
            catch (ObjectDisposedException)
            {
                /* form closed */
            }
        });
    }

    /// <summary>
    /// Loads the license profile from the store on every call, so the section reflects whatever the
    /// store holds at that moment.
    /// </summary>
    private void UpdateSupportSection()
    {
        var profile = UserLicenseStore.LoadProfile();
        if (_supportIdValueLabel != null)
        {
            var id = string.IsNullOrWhiteSpace(profile.SupportId)
                ? Lang.T("settings_support_id_missing")
                : profile.SupportId;
            _supportIdValueLabel.Text = Lang.T("settings_support_id") + ": " + id;
            if (_supportIdCopyBtn != null)
                _supportIdCopyBtn.Value = profile.SupportId;
        }

        if (_supportPlanLabel != null)
        {
            // Known plan ids map to translated names, with 'manual' and 'beta' sharing one. An
            // unknown plan on an entitlement license is shown as stored, or as a dash when null; a
            // non-entitlement license gets the legacy text.
            var plan = profile.Plan switch
            {
                "trial" => Lang.T("settings_plan_trial"),
                "monthly" => Lang.T("settings_plan_monthly"),
                "yearly" => Lang.T("settings_plan_yearly"),
                "manual" or "beta" => Lang.T("settings_plan_manual"),
                _ when profile.IsEntitlement => profile.Plan ?? "—",
                _ => Lang.T("settings_plan_legacy"),
            };
            _supportPlanLabel.Text = plan;
        }

        if (_supportTrialLabel != null)
        {
            if (string.Equals(profile.Plan, "trial", StringComparison.OrdinalIgnoreCase) && profile.ExpiresAtUtc is { } expires)
            {
                // Counts whole days, rounded up and never negative: 1.2 days left shows 2, and an
                // expiry already past shows 0.
                var daysLeft = Math.Max(0, (int)Math.Ceiling((expires - DateTimeOffset.UtcNow).TotalDays));
                _supportTrialLabel.Text = Lang.T("settings_trial_days_left", daysLeft);
                _supportTrialLabel.Visible = true;
            }
            else if (EntitlementPlanHelper.IsPaidPlan(profile.Plan) && profile.ExpiresAtUtc is { } paidExpires)
            {
                _supportTrialLabel.Text = Lang.T("settings_subscription_expires", FormatSubscriptionExpiry(paidExpires));
                _supportTrialLabel.Visible = true;
            }
            else
            {
                _supportTrialLabel.Visible = false;
            }
        }

        if (_manageSubscriptionBtn != null)
        {
            _manageSubscriptionBtn.Text = Lang.T("settings_manage_subscription");
            // The portal button appears only for plans EntitlementPlanHelper counts as paid.
            _manageSubscriptionBtn.Visible = EntitlementPlanHelper.IsPaidPlan(profile.Plan);
            _manageSubscriptionBtn.Enabled = true;
        }

        if (_existingSubscriptionBtn != null)
        {
            _existingSubscriptionBtn.Text = Lang.T("move_button");
            // The existing-subscription button is offered only during a trial; the plan comparison
            // here ignores case.
            _existingSubscriptionBtn.Visible = string.Equals(profile.Plan, "trial", StringComparison.OrdinalIgnoreCase);
        }

        if (_helpFeedbackBtn != null)
            _helpFeedbackBtn.Text = Lang.T("settings_support_help_feedback");
    }

    /// <summary>
    /// A null choice means the picker was dismissed. 'rating' opens the rating form with the host
    /// config and ConfigService; any other choice becomes the topic of a support request built from
    /// the working copy.
    /// </summary>
    private void OpenHelpFeedback()
    {
        var choice = HelpFeedbackForm.ShowPick(this);
        if (choice == null)
            return;
        if (string.Equals(choice, "rating", StringComparison.Ordinal))
        {
            RatingForm.Show(this, _hostConfig, _configService);
            return;
        }
        SupportRequestForm.Show(this, _workingCopy, choice);
    }

    /// <summary>
    /// Works on a copy of the working copy. If the flow reports the subscription as expired, the
    /// subscribe form is shown without auto-activation. The support section is redrawn afterwards
    /// because the stored license may have changed.
    /// </summary>
    private void OpenExistingSubscription()
    {
        using var move = new ExistingSubscriptionForm(CloneConfig(_workingCopy));
        move.ShowDialog(this);
        if (move.SubscriptionExpired)
            StartupLicenseGate.ShowSubscribeForm(CloneConfig(_workingCopy), this, tryAutoActivate: false);

        UpdateSupportSection();
    }

    /// <summary>
    /// An async void click handler in which the guard flag and the disabled button allow only one
    /// portal request at a time. The billing call runs on the thread pool with a config copy, and
    /// any exception becomes the generic failure key. The code after the await resumes on the UI
    /// thread, checks disposal before touching the button, and shows a warning only on failure.
    /// </summary>
    private async void OpenCustomerPortal()
    {
        if (_manageSubscriptionBtn == null || _portalOpening)
            return;
        _portalOpening = true;
        _manageSubscriptionBtn.Enabled = false;
        _manageSubscriptionBtn.Text = Lang.T("settings_manage_subscription_opening");

        (bool ok, string? errorKey) result;
        var cfgSnapshot = CloneConfig(_workingCopy);
        try
        {
            result = await Task.Run(() =>
            {
                var ok = BillingClient.TryOpenCustomerPortal(cfgSnapshot, out var errorKey);
                return (ok, errorKey);
            });
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Customer portal failed: " + ex.Message);
            result = (false, "settings_portal_failed");
        }
        finally
        {
            _portalOpening = false;
        }

        if (IsDisposed)
            return;
        if (_manageSubscriptionBtn is { IsDisposed: false } btn)
        {
            btn.Enabled = true;
            btn.Text = Lang.T("settings_manage_subscription");
        }

        if (!result.ok)
        {
            DarkDialog.Show(Lang.T(result.errorKey ?? "settings_portal_failed"),
                Lang.T("settings_manage_subscription"),
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Date only, in local time. Both cultures use the same year-first pattern; only the month
    /// names differ between hu-HU and en-US.
    /// </summary>
    private static string FormatSubscriptionExpiry(DateTimeOffset expiresAtUtc)
    {
        var local = expiresAtUtc.ToLocalTime();
        var culture = string.Equals(Lang.Current, "hu", StringComparison.OrdinalIgnoreCase)
            ? new System.Globalization.CultureInfo("hu-HU")
            : System.Globalization.CultureInfo.GetCultureInfo("en-US");
        return local.ToString("yyyy. MMMM d.", culture);
    }

    private void AddAiStyleRow(TableLayoutPanel layout, ref int row)
    {
        _aiStyleValue = CreatePipelineStatusLabel();
        _aiStyleLabel = AddControlRow(layout, ref row, "settings_style", _aiStyleValue);
    }

    /// <summary>
    /// Shared style for the read-only status values in the right column, wrapping at 340 pixels.
    /// </summary>
    private static Label CreatePipelineStatusLabel() => new()
    {
        AutoSize = true,
        MaximumSize = new Size(340, 0),
        Margin = new Padding(0, 4, 0, 0),
        ForeColor = DarkTheme.TextPrimary
    };

    /// <summary>
    /// Recomputes local AI availability from the working copy and applies it to the download
    /// button, the hint text and the local model row. It also changes the working copy: it pins the
    /// cloud model, runs AsrEnginePolicy.Enforce, and may switch the speech profile through
    /// RefreshAsrEngineSelection.
    /// </summary>
    private void UpdateAiDependentControls()
    {
        // aiEnabled is fixed at true, so each aiEnabled condition below reduces to its other
        // operand.
        var aiEnabled = true;
        var localAvailable = LocalLlmAvailability.CanUseLocalBackend(_workingCopy);
        var canOfferDownload = LocalLlmAvailability.CanOfferLocalModelDownload(_workingCopy);
        var canOfferEnable = LocalLlmAvailability.CanOfferLocalAiEnable(_workingCopy);
        var localDisabledKey = LocalLlmAvailability.LocalBackendDisableReasonKey(_workingCopy);

        RefreshPipelineStatusLabels();

        if (_localLlmDownloadBtn != null)
        {
            // Shown when either enabling or downloading applies; when both apply, the button
            // offers enabling.
            _localLlmDownloadBtn.Visible = canOfferDownload || canOfferEnable;
            _localLlmDownloadBtn.Enabled = !_hardwareProbing;
            _localLlmDownloadBtn.Text = Lang.T(canOfferEnable ? "local_ai_enable_existing" : "local_ai_download_later");
        }

        if (_localLlmDownloadHint != null)
        {
            // First match wins. Measuring text is shown while probing for an opted-in user with no
            // usable local backend, then the enable hint, then the download hint, then the
            // backend's disable reason; otherwise the hint is hidden and emptied.
            if (_hardwareProbing && _workingCopy.Ai.LocalLlmOptIn == true && !localAvailable)
            {
                _localLlmDownloadHint.Visible = true;
                _localLlmDownloadHint.Text = Lang.T("local_ai_measuring");
            }
            else if (aiEnabled && canOfferEnable)
            {
                _localLlmDownloadHint.Visible = true;
                _localLlmDownloadHint.Text = Lang.T("local_ai_enable_privacy_hint");
            }
            else if (aiEnabled && canOfferDownload)
            {
                _localLlmDownloadHint.Visible = true;
                _localLlmDownloadHint.Text = Lang.T("local_ai_download_privacy_hint");
            }
            else if (aiEnabled && localDisabledKey != null)
            {
                _localLlmDownloadHint.Visible = true;
                _localLlmDownloadHint.Text = Lang.T(localDisabledKey);
            }
            else
            {
                _localLlmDownloadHint.Visible = false;
                _localLlmDownloadHint.Text = string.Empty;
            }
        }

        if (_aiBackendLabel != null)
            _aiBackendLabel.Enabled = aiEnabled;
        if (_aiStyleLabel != null)
            _aiStyleLabel.Enabled = aiEnabled;
        if (_pipelineStatusHint != null)
            _pipelineStatusHint.Text = Lang.T("settings_pipeline_status_hint");

        // Local counts as selected only when the backend is local and the local backend is usable
        // now.
        var localSelected = AiBackendMode.IsLocal(_workingCopy.Ai.Backend) && localAvailable;
        _workingCopy.Ai.CloudModel = "gemini-3.1-flash-lite";

        AsrEnginePolicy.Enforce(_workingCopy);
        // The local model chooser appears only when local is selected and the catalog offers more
        // than one model.
        var showLocalModel = localSelected &&
                             LocalLlmModelCatalog.AllModels.Count > 1;

        if (_localModelBox != null)
        {
            _localModelBox.Enabled = aiEnabled && showLocalModel;
            _localModelBox.Visible = showLocalModel;
        }

        if (_localModelLabel != null)
        {
            _localModelLabel.Enabled = aiEnabled && showLocalModel;
            _localModelLabel.Visible = showLocalModel;
        }

        RefreshAsrEngineSelection();
    }

    /// <summary>
    /// Falls back to cloud transcription in one case only: policy disallows local Whisper
    /// transcription, 'accurate' is selected, and the effective tier is 'weak'. The fallback also
    /// forces the AI backend to cloud, and the status labels are redrawn afterwards in every case.
    /// </summary>
    private void RefreshAsrEngineSelection()
    {
        var selected = WhisperProfileDefaults.NormalizeSelection(
            _workingCopy.Engine.Asr.Performance.SpeedProfile);
        if (!AsrEnginePolicy.AllowsWhisperLocalTranscription(_workingCopy)
            && selected == "accurate"
            && AsrEnginePolicy.GetEffectiveTier(_workingCopy) == "weak")
        {
            _workingCopy.Engine.Asr.Performance.SpeedProfile = "cloud_light";
            EnforceCloudTranscribeAiDependency();
        }

        RefreshPipelineStatusLabels();
    }

    /// <summary>
    /// Display only. Any profile other than cloud-light shows as accurate, any backend that is not
    /// local shows as cloud, and any style other than business or raw shows as friendly.
    /// </summary>
    private void RefreshPipelineStatusLabels()
    {
        if (_whisperProfileValue != null)
        {
            var key = WhisperProfileDefaults.NormalizeSelection(
                _workingCopy.Engine.Asr.Performance.SpeedProfile);
            _whisperProfileValue.Text = WhisperProfileDefaults.IsCloudLight(key)
                ? Lang.T("settings_whisper_profile_cloud_light")
                : Lang.T("settings_whisper_profile_accurate");
        }

        if (_aiBackendValue != null)
        {
            _aiBackendValue.Text = AiBackendMode.IsLocal(_workingCopy.Ai.Backend)
                ? Lang.T("ai_backend_local")
                : Lang.T("ai_backend_cloud");
        }

        if (_aiStyleValue != null)
        {
            var style = RefinePrompts.NormalizeStyle(_workingCopy.Ai.Style);
            _aiStyleValue.Text = style switch
            {
                "business" => Lang.T("ai_style_business"),
                "raw" => Lang.T("ai_style_raw"),
                _ => Lang.T("ai_style_friendly")
            };
        }
    }

    /// <summary>
    /// Records that the user chose a model rather than keeping the hardware-based suggestion. It is
    /// called only from the combo handlers, and only outside suppression.
    /// </summary>
    private void MarkPerformanceUserOverride()
    {
        _workingCopy.Engine.Hardware.UserOverrodeSuggestions = true;
    }

    /// <summary>
    /// Out-of-range values are clamped: 130 shows 100% and -5 shows 0%. This method only writes the
    /// label; UpdateHardwareTierLabel replaces the text whenever probing state or language changes.
    /// </summary>
    public void SetHardwareProbeProgress(int percent)
    {
        if (_hardwareTierLabel == null)
            return;
        var clamped = Math.Clamp(percent, 0, 100);
        _hardwareTierLabel.Text = $"{Lang.T("hardware_probing")} ({clamped}%)";
    }

    /// <summary>
    /// The probing state drives both the tier label and the AI controls, so both are refreshed.
    /// </summary>
    public void SetHardwareProbing(bool probing)
    {
        _hardwareProbing = probing;
        UpdateHardwareTierLabel();
        UpdateAiDependentControls();
    }

    /// <summary>
    /// While probing, the remeasure button is disabled and restyled as secondary. Afterwards it is
    /// re-enabled and restyled as primary, and the label shows the detected machine from the
    /// working copy.
    /// </summary>
    private void UpdateHardwareTierLabel()
    {
        if (_hardwareTierLabel == null)
            return;
        if (_hardwareProbing)
        {
            _hardwareTierLabel.Text = Lang.T("hardware_probing");
            if (_remeasureHardwareBtn != null)
            {
                _remeasureHardwareBtn.Enabled = false;
                DarkTheme.StyleButton(_remeasureHardwareBtn, DarkTheme.ButtonKind.Secondary);
            }
            return;
        }
        if (_remeasureHardwareBtn != null)
        {
            _remeasureHardwareBtn.Enabled = true;
            DarkTheme.StyleButton(_remeasureHardwareBtn, DarkTheme.ButtonKind.Primary);
        }
        _hardwareTierLabel.Text = HardwareBenchDisplay.FormatDetectedMachineLabel(_workingCopy);
    }

    /// <summary>
    /// Two fixed entries. A stored model that matches neither selects the first.
    /// </summary>
    private void PopulateCloudModelCombo(ComboBox box)
    {
        var selected = CloudModelDefaults.Normalize(_workingCopy.Ai.CloudModel);
        box.Items.Clear();
        box.Items.AddRange([
            new CloudModelItem("gemini-3.1-flash-lite", "settings_cloud_model_flash_lite"),
            new CloudModelItem("gemini-3.5-flash", "settings_cloud_model_flash")
        ]);
        box.SelectedItem = box.Items.Cast<CloudModelItem>()
                               .FirstOrDefault(i => i.Value == selected)
                           ?? box.Items[0];
    }

    /// <summary>
    /// Reselects under suppression so the change is not taken as a user pick. When no entry
    /// matches, the second entry is selected.
    /// </summary>
    private void RefreshCloudModelSelection()
    {
        if (_cloudModelBox == null)
            return;
        _suppressPerfOverride = true;
        try
        {
            var selected = CloudModelDefaults.Normalize(_workingCopy.Ai.CloudModel);
            _cloudModelBox.SelectedItem = _cloudModelBox.Items.Cast<CloudModelItem>()
                .FirstOrDefault(i => i.Value == selected) ?? _cloudModelBox.Items[1];
        }
        finally
        {
            _suppressPerfOverride = false;
        }
    }

    /// <summary>
    /// Adds one item per catalog model in catalog order, and falls back to the first item when the
    /// stored id is not listed.
    /// </summary>
    private void PopulateLocalModelCombo(ComboBox box)
    {
        var selected = LocalLlmModelCatalog.NormalizeId(_workingCopy.Ai.LocalModel);
        box.Items.Clear();
        foreach (var definition in LocalLlmModelCatalog.AllModels)
            box.Items.Add(new LocalModelItem(definition.Id, definition.SettingsLangKey));
        box.SelectedItem = box.Items.Cast<LocalModelItem>()
                               .FirstOrDefault(i => i.Value == selected)
                           ?? box.Items[0];
    }

    private void RefreshLocalModelSelection()
    {
        if (_localModelBox == null)
            return;
        _suppressPerfOverride = true;
        try
        {
            var selected = LocalLlmModelCatalog.NormalizeId(_workingCopy.Ai.LocalModel);
            _localModelBox.SelectedItem = _localModelBox.Items.Cast<LocalModelItem>()
                .FirstOrDefault(i => i.Value == selected) ?? _localModelBox.Items[0];
        }
        finally
        {
            _suppressPerfOverride = false;
        }
    }

    /// <summary>
    /// The auto entry is stored as 0, and its label shows the scale AutoFor picks for the width of
    /// the screen under the cursor, so that label can differ between monitors. The manual entries
    /// follow OverlayScale.ManualChoices.
    /// </summary>
    private void PopulateOverlayScaleCombo(ComboBox box)
    {
        var screen = Screen.FromPoint(Cursor.Position);
        var auto = OverlayScale.AutoFor(screen.Bounds.Width);
        box.Items.Clear();
        box.Items.Add(new OverlayScaleItem(0, Lang.T("settings_overlay_scale_auto", auto)));
        foreach (var pct in OverlayScale.ManualChoices)
            box.Items.Add(new OverlayScaleItem(pct, $"{pct}%"));

        var configured = OverlayScale.Normalize(_workingCopy.Ui.Overlay.ScalePercent);
        box.SelectedItem = box.Items.Cast<OverlayScaleItem>()
                               .FirstOrDefault(i => i.Percent == configured)
                           ?? box.Items[0];
    }

    private void OpenLegalNotices()
    {
        using var notices = new LegalNoticesForm();
        notices.ShowDialog(this);
    }

    private void OnLangChanged() => ApplyLanguage();

    /// <summary>
    /// Rewrites every translated text from the registries and the section updaters. It runs from
    /// the constructor and on each Lang.Changed.
    /// </summary>
    private void ApplyLanguage()
    {
        Text = Lang.T("settings_title");
        CardTitle = Text;
        if (_saveBtn != null)
            _saveBtn.Text = Lang.T("settings_save");
        if (_cancelBtn != null)
            _cancelBtn.Text = Lang.T("settings_close");
        if (_legalBtn != null)
            _legalBtn.Text = Lang.T("settings_legal_notices");
        if (_helpFeedbackBtn != null)
            _helpFeedbackBtn.Text = Lang.T("settings_support_help_feedback");

        // Checkboxes placed in indented rows have AutoSize turned off, so after the text changes
        // their width is reset to the parent's client width. A zero width, as before layout, is
        // skipped.
        foreach (var pair in _checkLabels)
        {
            pair.Box.Text = Lang.T(pair.LangKey);
            var parent = pair.Box.Parent;
            if (parent != null)
            {
                var clientSize = parent.ClientSize;
                if (clientSize.Width > 0)
                    pair.Box.Width = clientSize.Width;
            }
        }

        foreach (var pair in _headerLabels)
            pair.Label.Text = Lang.T(pair.LangKey);
        if (_uiLanguageHeaderLabel != null)
            _uiLanguageHeaderLabel.Text = Lang.T("settings_ui_language");

        foreach (var pair in _rowLabels)
            pair.Label.Text = Lang.T(pair.LangKey);

        foreach (var (id, label) in _profileLabels)
            label.Text = Lang.ProfileName(id);

        _langPicker?.SetLanguage(_workingCopy.Ui.Language);

        if (_remeasureHardwareBtn != null)
            _remeasureHardwareBtn.Text = Lang.T("settings_remeasure_hardware");
        UpdateSupportSection();
        UpdateReferralSection();
        UpdateLegalSection();
        UpdateHardwareTierLabel();
        RefreshCloudModelSelection();
        // The auto entry's text comes from Lang, so the items are rebuilt; the selection follows
        // the working copy.
        if (_overlayScaleBox != null)
            PopulateOverlayScaleCombo(_overlayScaleBox);
        if (_localModelBox != null)
        {
            // Repopulated because the item texts come from Lang at display time. The selection is
            // then restored under suppression. The repopulate itself changes the selection too, so
            // it is suppressed as well (RefreshLocalModelSelection clears the flag again).
            _suppressPerfOverride = true;
            PopulateLocalModelCombo(_localModelBox);
            RefreshLocalModelSelection();
        }

        // Runs last because it re-reads availability and shows the hint texts in the new language.
        UpdateAiDependentControls();
    }

    /// <summary>
    /// Order matters. Fixed hotkeys and accurate decode defaults go first; the cloud model is
    /// pinned and the chosen local model is copied from the combo; the cloud dependency is enforced
    /// before normalization and the backend rules; and RefreshAsrEngineSelection may still switch
    /// to cloud transcription. The form stays open, ConfigSaved hands the working copy to the host,
    /// and legal acceptance is synced in the background.
    /// </summary>
    private void Save()
    {
        ProfileHotkeyBinding.ApplyFixedKeysToAll(_workingCopy.Hotkeys.Profiles);
        WhisperProfileDefaults.ApplyAccurateDecodeDefaults(_workingCopy.Engine.Asr.Performance);
        _workingCopy.Ai.CloudModel = "gemini-3.1-flash-lite";
        if (_localModelBox?.SelectedItem is LocalModelItem localItem)
            _workingCopy.Ai.LocalModel = localItem.Value;

        EnforceCloudTranscribeAiDependency();
        NormalizeWorkingCopyFields();
        RuntimeProfileResolver.SyncAsrBackendFromRuntimeProfile(_workingCopy);
        HardwareSuggestionService.EnforceBackendRules(_workingCopy);
        RefreshAsrEngineSelection();
        ConfigSaved?.Invoke(_workingCopy);
        LegalAcceptanceSync.TrySyncInBackground(_workingCopy);
    }

    /// <summary>
    /// Replaces both configs and clears the probing flag before resyncing, so the hardware buttons
    /// come back enabled. The Lang language is not changed here.
    /// </summary>
    public void ReloadFromConfig(AppConfig config)
    {
        _hardwareProbing = false;
        _hostConfig = config;
        _workingCopy = CloneConfig(config);
        NormalizeWorkingCopyFields();
        SyncAllControlsFromWorkingCopy();
        UpdateAiDependentControls();
    }

    /// <summary>
    /// Adds AutoSize row styles until one exists for the index, then grows RowCount to cover it.
    /// For example, with 3 styles and row 5, three styles are added and RowCount becomes at least
    /// 6.
    /// </summary>
    private static void EnsureRow(TableLayoutPanel layout, int row)
    {
        while (layout.RowStyles.Count <= row)
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowCount = Math.Max(layout.RowCount, row + 1);
    }

    /// <summary>
    /// Top block spanning both columns. The language header sits over the picker on the left, and
    /// the branding badge spans both rows on the right, in an AutoSize column only as wide as the
    /// badge.
    /// </summary>
    private void AddLanguageSection(TableLayoutPanel layout, ref int row, Control langPicker)
    {
        EnsureRow(layout, row);
        var host = new TableLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 2,
            RowCount = 2,
            Dock = DockStyle.Top,
            Margin = new Padding(0, 0, 0, 8),
            BackColor = DarkTheme.Background
        };
        host.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        host.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        host.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        host.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        _uiLanguageHeaderLabel = new Label
        {
            AutoSize = true,
            Anchor = AnchorStyles.Top | AnchorStyles.Left,
            Margin = new Padding(0, 4, 8, 4),
            Text = Lang.T("settings_ui_language")
        };
        DarkTheme.StyleHeaderLabel(_uiLanguageHeaderLabel);
        host.Controls.Add(_uiLanguageHeaderLabel, 0, 0);

        var brand = new BrandingBadge();
        host.Controls.Add(brand, 1, 0);
        host.SetRowSpan(brand, 2);
        // Mono does not grow spanned rows to fit the badge and would cut off its version line.
        host.MinimumSize = new Size(0, brand.Height + brand.Margin.Vertical);

        langPicker.Margin = new Padding(0, 8, 0, 0);
        langPicker.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        host.Controls.Add(langPicker, 0, 1);

        layout.Controls.Add(host, 0, row);
        layout.SetColumnSpan(host, 2);
        row++;
    }

    /// <summary>
    /// Section header spanning both columns with a ContentIndentPx top gap. ApplyLanguage later
    /// sets its text from the registered key.
    /// </summary>
    private void AddHeader(TableLayoutPanel layout, ref int row, string key)
    {
        EnsureRow(layout, row);
        var header = new Label
        {
            AutoSize = true,
            Dock = DockStyle.Fill,
            Margin = new Padding(0, ContentIndentPx, 0, 8)
        };
        DarkTheme.StyleHeaderLabel(header);
        _headerLabels.Add((header, key));
        layout.Controls.Add(header, 0, row);
        layout.SetColumnSpan(header, 2);
        row++;
    }

    private static void AddBottomSpacer(TableLayoutPanel layout, ref int row, int heightPx = 20)
    {
        EnsureRow(layout, row);
        var spacer = new Panel
        {
            Height = heightPx,
            MinimumSize = new Size(0, heightPx),
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 4, 0, 8)
        };
        layout.Controls.Add(spacer, 0, row);
        layout.SetColumnSpan(spacer, 2);
        row++;
    }

    /// <summary>
    /// Wraps one control in a flow panel indented by ContentIndentPx and spanning both columns. A
    /// DarkCheckBox gets AutoSize turned off and follows the host's client width on every resize,
    /// so its text stays within the row instead of widening it.
    /// </summary>
    private void AddIndentedControlRow(TableLayoutPanel layout, ref int row, Control control, int bottomMargin = 6)
    {
        EnsureRow(layout, row);
        var host = new FlowLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = false,
            FlowDirection = FlowDirection.LeftToRight,
            Dock = DockStyle.Top,
            Margin = new Padding(ContentIndentPx, 2, 0, bottomMargin),
            Padding = Padding.Empty
        };
        if (control is DarkCheckBox)
        {
            control.AutoSize = false;
            control.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            control.Dock = DockStyle.Top;
        }
        host.Controls.Add(control);
        host.SizeChanged += (_, _) =>
        {
            if (control is DarkCheckBox && host.ClientSize.Width > 0)
                control.Width = host.ClientSize.Width;
        };
        layout.Controls.Add(host, 0, row);
        layout.SetColumnSpan(host, 2);
        row++;
    }

    /// <summary>
    /// Places a label in the left column and the control in the right. The control's Margin is
    /// overwritten, and it is docked to fill its cell unless it is a TrackBar. With isCheckText the
    /// checkbox carries the text and the returned label stays blank; otherwise the label is
    /// registered for translation unless registerRowLabel is false. rowKey, when given, replaces
    /// labelKey as the translation key.
    /// </summary>
    private Label AddControlRow(
        TableLayoutPanel layout,
        ref int row,
        string labelKey,
        Control control,
        string? rowKey = null,
        bool isCheckText = false,
        bool registerRowLabel = true)
    {
        EnsureRow(layout, row);
        var effectiveRowKey = rowKey ?? labelKey;

        Label label;
        if (isCheckText && control is CheckBox cbox)
        {
            _checkLabels.Add((cbox, effectiveRowKey));
            label = new Label { AutoSize = true, Anchor = AnchorStyles.Left };
        }
        else
        {
            label = new Label
            {
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 5, 12, 4)
            };
            if (registerRowLabel)
                _rowLabels.Add((label, effectiveRowKey));
        }

        control.Margin = new Padding(0, 2, 0, 8);
        if (control is not TrackBar)
            control.Dock = DockStyle.Fill;

        layout.Controls.Add(label, 0, row);
        layout.Controls.Add(control, 1, row);
        row++;
        return label;
    }

    private HotkeyCaptureControl AddHotkeyRow(
        TableLayoutPanel layout,
        ref int row,
        string labelKey,
        List<string> keys,
        Action<List<string>>? onKeysChanged = null)
    {
        var capture = new HotkeyCaptureControl();
        capture.SetFromKeyList(keys);
        // Forwards key changes only while the capture control holds a chord; a null chord is not
        // reported.
        capture.ChordChanged += (_, _) =>
        {
            if (capture.Chord != null)
                onKeysChanged?.Invoke(capture.GetKeyList());
        };
        AddControlRow(layout, ref row, labelKey, capture, labelKey, isCheckText: false);
        return capture;
    }

    /// <summary>
    /// Restores _hostConfig's language, so a language that was previewed but not taken over by the
    /// host does not stay active after the dialog closes.
    /// </summary>
    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        Lang.Set(_hostConfig.Ui.Language);
        base.OnFormClosed(e);
    }

    protected override void Dispose(bool disposing)
    {
        // Removes the static Lang subscription so the event no longer holds this form.
        if (disposing)
            Lang.Changed -= OnLangChanged;

        base.Dispose(disposing);
    }

    /// <summary>
    /// Every config object this form works on comes from here, through
    /// ConfigService.LoadFromSnapshot.
    /// </summary>
    private static AppConfig CloneConfig(AppConfig source)
    {
        return ConfigService.LoadFromSnapshot(source);
    }

    /// <summary>
    /// Uses the parsed chord's display text, or joins the raw keys with ' + ' when parsing fails.
    /// </summary>
    private static string FormatHotkeyDisplay(IReadOnlyList<string> keys)
        => HotkeyChord.TryParse(keys)?.DisplayText ?? string.Join(" + ", keys);

    /// <summary>
    /// Combo entry whose label is fixed at creation, which is why the overlay combo is rebuilt when
    /// the language changes.
    /// </summary>
    private sealed class OverlayScaleItem(int percent, string label)
    {
        public int Percent { get; } = percent;
        public override string ToString() => label;
    }

    /// <summary>
    /// Translates on each ToString call, so the displayed text follows the current language.
    /// </summary>
    private sealed class CloudModelItem(string value, string langKey)
    {
        public string Value { get; } = value;
        public string LangKey { get; } = langKey;

        public override string ToString() => Lang.T(LangKey);
    }

    private sealed class LocalModelItem(string value, string langKey)
    {
        public string Value { get; } = value;
        public string LangKey { get; } = langKey;

        public override string ToString() => Lang.T(LangKey);
    }
}
