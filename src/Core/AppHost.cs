/*
 * Runs the tray application. A static entry point first passes the first-run, data-folder, legal
 * and license gates, then builds one host that owns the tray icon, the floating overlay, the
 * global hotkeys and the dictation session manager, and turns their events into session actions. A
 * single shared Config object is read and changed on the UI thread and written through one config
 * service; several paths reload it from disk when another writer may have saved. Background work
 * such as hardware benches, model downloads, license rechecks, update checks and support inbox
 * polls runs off the UI thread and hands its results back through RunOnUi or RunOnUiSync, which
 * marshal onto the hidden host form. Coaching, tray tips, trial cards and update notices are shown
 * only when the session is idle and none of the others is already open.
 */
using System.Diagnostics;
using Microsoft.Win32;
using SELVILOR.App.Config;
using SELVILOR.App.Hotkeys;
using SELVILOR.App.Localization;
using SELVILOR.App.Services;
using SELVILOR.App.UI;

namespace SELVILOR.App.Core;

/// <summary>
/// Derives from ApplicationContext, so Application.Run(host) keeps the message loop alive for a
/// window-less tray app. Most members expect to run on the thread that owns the hidden host form;
/// code running elsewhere goes through RunOnUi or RunOnUiSync.
/// </summary>
public sealed class AppHost : ApplicationContext
{
    /// <summary>
    /// Set by the constructor to the latest host and never cleared, so code outside this class can
    /// reach entry points such as RunOnUi, SetPrivacyMode and SetOverlayPresenceMode.
    /// </summary>
    public static AppHost? Instance { get; private set; }
    /// <summary>
    /// The reference is replaced wholesale by reloads and by OnConfigSaved. Code that moves to
    /// another thread therefore copies it into a local first rather than reading the property
    /// later.
    /// </summary>
    public AppConfig Config { get; private set; }
    /// <summary>
    /// Passed through from the hotkey service. It reflects the most recent Register call made by
    /// ReloadHotkeys.
    /// </summary>
    public IReadOnlyList<string> HotkeyRegistrationErrors => _hotkeys.RegistrationErrors;

    /// <summary>
    /// Periodic license recheck. Six hours is 21,600,000 ms, well below int.MaxValue, so the clamp
    /// in StartLicenseRecheckScheduler leaves it as it is.
    /// </summary>
    private static readonly TimeSpan LicenseRecheckInterval = TimeSpan.FromHours(6);
    /// <summary>
    /// Delay before a license recheck after the machine resumes from sleep, scheduled through
    /// ScheduleLicenseRecheck.
    /// </summary>
    private static readonly TimeSpan LicenseRecheckAfterResume = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Retry delay when a definitive license failure arrives while the session is not idle or a
    /// modal dialog is visible, so the gate never interrupts work in progress.
    /// </summary>
    private static readonly TimeSpan LicenseRecheckBusyRetry = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Retry delay after a failure that IsDefinitiveLicenseFailure does not treat as final, such as
    /// a network error.
    /// </summary>
    private static readonly TimeSpan LicenseRecheckTransientRetry = TimeSpan.FromMinutes(15);

    /// <summary>
    /// The only writer of the settings file in this class; ensureDataDirectories set to true asks
    /// it to create the data folders it needs.
    /// </summary>
    private readonly ConfigService _configService = new(ensureDataDirectories: true);
    /// <summary>
    /// Invisible form whose window handle anchors the UI thread. Every Invoke and BeginInvoke in
    /// this class goes through it, and the hotkey service is given it as well.
    /// </summary>
    private readonly HiddenHostForm _uiHost = new();
    private readonly HotkeyService _hotkeys;
    /// <summary>
    /// Owns the recording, processing and redo state machine. Its State is checked almost
    /// everywhere to decide whether an action or popup is allowed right now.
    /// </summary>
    private readonly SessionManager _sessions = new();
    private readonly OverlayIndicatorForm _overlay;
    private readonly NotifyIcon _tray;
    private readonly ContextMenuStrip _trayMenu;
    private readonly ToolStripMenuItem _menuReferral;
    private readonly ToolStripMenuItem _menuUsageTips;
    private readonly ToolStripMenuItem _menuPractice;
    private readonly ToolStripMenuItem _menuOverlayFixed;
    private readonly ToolStripMenuItem _menuSettings;
    private readonly ToolStripMenuItem _menuDictionary;
    private readonly ToolStripMenuItem _menuTranscript;
    private readonly ToolStripMenuItem _menuRedoLast;
    private readonly ToolStripMenuItem _menuCheckUpdates;
    private readonly ToolStripMenuItem _menuExit;
    /// <summary>
    /// Each of these nullable form fields holds the single open instance of its window, or null.
    /// Close handlers reset them, and callers also check IsDisposed before reusing one.
    /// </summary>
    private SettingsForm? _settingsForm;
    private DictationResultPanel? _dictationResultPanel;
    private OnboardingCoachForm? _onboarding;
    private TrayEducationTipsForm? _usageTipsForm;
    private ReferralForm? _referralForm;
    /// <summary>
    /// Debounce timer for overlay-driven config saves; see ScheduleOverlayConfigSave and
    /// FlushOverlayConfigSave.
    /// </summary>
    private readonly System.Windows.Forms.Timer _overlayConfigSaveTimer;

    private readonly UpdateService _updates;
    /// <summary>
    /// Repeating background update check. StartAutoUpdateScheduler starts it only when auto-check
    /// is on and the app is installed.
    /// </summary>
    private readonly System.Windows.Forms.Timer _updateCheckTimer;
    /// <summary>
    /// Polls every UpdateApplyCheckIntervalMs while a silently downloaded update waits for a safe
    /// idle moment.
    /// </summary>
    private readonly System.Windows.Forms.Timer _updateApplyTimer;
    /// <summary>
    /// Last version announced by a background check, so the same version is not queued as a card a
    /// second time.
    /// </summary>
    private string? _notifiedVersion;
    /// <summary>
    /// Produces the text of the next update card. It is a delegate so the text is looked up in
    /// whatever language is active when the card finally appears.
    /// </summary>
    private Func<string>? _pendingUpdateNotice;
    private UpdateNoticeCardForm? _updateNoticeForm;
    /// <summary>
    /// An int rather than a bool so Interlocked.CompareExchange can use it as a single-flight flag:
    /// 0 means free, 1 means a check is running. The staging flag below works the same way.
    /// </summary>
    private int _updateCheckInProgress;
    private int _updateStageInProgress;
    /// <summary>
    /// True once a package has been downloaded silently. The apply flag below stays true while a
    /// restart into that package is under way.
    /// </summary>
    private bool _updateStaged;
    private bool _updateApplying;
    /// <summary>
    /// Last time the session was outside Idle. IsSafeToApplyUpdate requires at least
    /// UpdateIdleDebounce to have passed since then.
    /// </summary>
    private DateTime _lastNonIdleUtc = DateTime.UtcNow;
    /// <summary>
    /// Interlocked flag that drops quick-add hotkey presses while an earlier capture is still
    /// running.
    /// </summary>
    private int _quickAddInProgress;
    /// <summary>
    /// True only while SetPrivacyModeCore runs. The style and settings handlers skip marking a user
    /// override while it is set, so a privacy switch is not recorded as a manual change.
    /// </summary>
    private bool _applyingPrivacyMode;
    /// <summary>
    /// Snapshots taken when the onboarding coach starts. RestoreCoachSessionState puts these values
    /// back when the coach closes.
    /// </summary>
    private bool _coachPrivacyWasOn;
    private string? _coachPresenceBefore;
    private CoachToneSession.Saved? _coachToneBefore;
    /// <summary>
    /// While true, the overlay may not leave fixed presence and non-raw styles are refused.
    /// </summary>
    private bool _coachLocksActive;
    /// <summary>
    /// Keeps OnUiHostReadyOnce from running twice. HandleCreated, Load and ActivateTray can each
    /// reach it.
    /// </summary>
    private bool _uiInitialized;
    private bool _trayActivated;
    /// <summary>
    /// Hotkey failure message held back until ActivateTray ends the startup balloon phase, which
    /// then shows it in place of the ready balloon.
    /// </summary>
    private string? _pendingHotkeyNotice;
    private bool _startupBalloonDone;
    /// <summary>
    /// Readiness failure key compared in WaitUntilProcessingReadyAsync. This key is shown on its
    /// own, while other keys are wrapped in notify_error.
    /// </summary>
    private const string StartupTimeoutKey = "notify_startup_initializing_timeout";
    /// <summary>
    /// Chords already reported as failing. HashSet.Add returns false for these, so each failing
    /// chord is announced at most once per run.
    /// </summary>
    private readonly HashSet<string> _notifiedHotkeyFailures = new(StringComparer.Ordinal);
    private System.Windows.Forms.Timer? _redoReadyTimer;
    private System.Windows.Forms.Timer? _redoExpiryTimer;
    /// <summary>
    /// Interlocked flag that makes ConfirmRedoAsync single-flight.
    /// </summary>
    private int _redoStarting;
    /// <summary>
    /// Set in Dispose; RecheckLicenseAsync returns at once when it is true.
    /// </summary>
    private bool _disposed;
    /// <summary>
    /// Lock objects guarding the probe and download task fields, which are read and written from
    /// both UI and background threads.
    /// </summary>
    private readonly object _hardwareProbeGate = new();
    private Task? _hardwareProbeTask;
    private readonly object _localModelDownloadGate = new();
    private Task? _localModelDownloadTask;
    private System.Windows.Forms.Timer? _licenseRecheckTimer;
    private System.Windows.Forms.Timer? _licenseRecheckDelayTimer;
    /// <summary>
    /// Interlocked flag allowing one license recheck at a time.
    /// </summary>
    private int _licenseRecheckRunning;
    /// <summary>
    /// True while a license gate dialog is open. Rechecks started by timers during that dialog's
    /// message loop return immediately.
    /// </summary>
    private bool _licenseGateOpen;

    /// <summary>
    /// The first support inbox poll runs 12,000 ms, that is 12 seconds, after activation.
    /// </summary>
    private const int SupportInboxStartupDelayMs = 12000;

    private static readonly TimeSpan SupportInboxInterval = TimeSpan.FromMinutes(1);
    private System.Windows.Forms.Timer? _supportInboxTimer;
    private int _supportInboxInProgress;
    /// <summary>
    /// IDs whose reply dialog is open right now, so a nested call cannot show the same item twice.
    /// </summary>
    private readonly HashSet<string> _supportInboxShowing = new(StringComparer.Ordinal);

    private TaskbarPresenceForm? _taskbarPresence;
    private System.Windows.Forms.Timer? _trayEduTimer;
    private TrayEducationTipForm? _trayEduForm;
    /// <summary>
    /// Re-entrancy guard for PersistTrayEducation; the trial engagement save below has a matching
    /// one.
    /// </summary>
    private bool _trayEduSaving;

    private System.Windows.Forms.Timer? _trialEngagementTimer;
    private TrialEngagementCardForm? _trialEngagementForm;
    /// <summary>
    /// Trial cards waiting to be shown one at a time, in the order they were queued.
    /// </summary>
    private readonly Queue<PendingTrialCard> _trialEngagementQueue = new();
    private bool _trialEngagementSaving;
    /// <summary>
    /// Stops a second trial-extension request from starting while one is still in flight.
    /// </summary>
    private bool _trialEngagementExtendInFlight;

    /// <summary>
    /// An armed redo is cancelled after 2 minutes (120,000 ms) without activity.
    /// </summary>
    private static readonly TimeSpan RedoReadyIdleTimeout = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Hourly check that refreshes redo availability and removes an expired last dictation result.
    /// </summary>
    private static readonly TimeSpan RedoExpiryCheckInterval = TimeSpan.FromHours(1);
    /// <summary>
    /// Upper bound on local model warm-up before processing; hitting it yields
    /// notify_gemma_warmup_timeout.
    /// </summary>
    private static readonly TimeSpan LocalLlmWarmupTimeout = TimeSpan.FromSeconds(60);
    /// <summary>
    /// How long a recording request waits for the startup hardware probe before failing with
    /// StartupTimeoutKey.
    /// </summary>
    private static readonly TimeSpan StartupReadinessTimeout = TimeSpan.FromSeconds(120);
    /// <summary>
    /// A staged update is applied only after the session has been idle for at least 20 seconds.
    /// </summary>
    private static readonly TimeSpan UpdateIdleDebounce = TimeSpan.FromSeconds(20);
    /// <summary>
    /// The staged-update apply poll runs every 10,000 ms.
    /// </summary>
    private const int UpdateApplyCheckIntervalMs = 10000;
    /// <summary>
    /// Marker file holding the version of an update applied through a restart;
    /// PreparePostUpdateNotice reads it on the next start.
    /// </summary>
    private static string PendingUpdateNoticePath => Path.Combine(AppPaths.UserData, "update-notify.txt");

    /// <summary>
    /// Wires the overlay, the hotkeys, the tray menu, the update timers and the session events, but
    /// starts no probe or background scheduler. Those wait for the host handle and for
    /// ActivateTray, which Run calls straight after construction.
    /// </summary>
    internal AppHost(AppConfig config)
    {
        Instance = this;
        Config = config;
        // Assigning MainForm ties the message loop's lifetime to the hidden host form. Mono's
        // loop fires no Forms timer while its main form has never been shown, and this one never
        // is, so there the loop runs without one and ends on Application.Exit alone.
        if (Type.GetType("Mono.Runtime") is null)
            MainForm = _uiHost;

        // The overlay reads its settings through delegates, so it keeps seeing the current Config
        // even after the reference is replaced.
        _overlay = new OverlayIndicatorForm(
            () => Config.Ui.Overlay,
            PersistOverlayPosition,
            () => Config.Ui.Overlay.UseCustomPosition);
        _overlay.ApplyScalePercent(Config.Ui.Overlay.ScalePercent);
        _overlay.AiStyleChanged += OnOverlayAiStyleChanged;
        _overlay.RecordingModeChanged += OnOverlayModeChanged;
        _overlay.PrivacyToggled += OnOverlayPrivacyToggled;
        _overlay.StartStopRequested += OnOverlayStartStopRequested;
        _overlay.RedoRequested += OnOverlayRedoRequested;
        _overlay.RedoCancelRequested += OnOverlayRedoCancelRequested;
        _overlay.PresenceModeToggled += OnOverlayPresenceModeToggled;
        _overlay.CollapsedChanged += OnOverlayCollapsedChanged;

        _overlayConfigSaveTimer = new System.Windows.Forms.Timer { Interval = 400 };
        // The tick flushes and then stops the timer, so it behaves as a one-shot 400 ms debounce.
        _overlayConfigSaveTimer.Tick += (_, _) => FlushOverlayConfigSave();

        _hotkeys = new HotkeyService(_uiHost);
        // Escape is handled by a process-wide keyboard hook. OnSessionStateChanged enables it only
        // while something can be cancelled.
        GlobalKeyboardHook.Shared.EscapePressed += OnEscapePressed;

        // Makes relative paths used from here on resolve against the application root.
        Directory.SetCurrentDirectory(AppPaths.Root);
        LocalAiArtifactCleanup.TryRemoveLegacyArtifacts();
        TempArtifactCleanup.TryRemoveOldArtifacts();
        ShellShortcutSync.TrySyncBrandIcon();
        ApplyLanguage(Config.Ui.Language);

        _tray = new NotifyIcon
        {
            Icon = TrayIconFactory.CreateIcon(),
            Text = AppBranding.Name,
            Visible = true,
        };

        _menuReferral = new ToolStripMenuItem();
        _menuUsageTips = new ToolStripMenuItem();
        _menuPractice = new ToolStripMenuItem();
        _menuOverlayFixed = new ToolStripMenuItem();
        _menuSettings = new ToolStripMenuItem();
        _menuDictionary = new ToolStripMenuItem();
        _menuTranscript = new ToolStripMenuItem();
        _menuRedoLast = new ToolStripMenuItem();
        _menuCheckUpdates = new ToolStripMenuItem();
        _menuExit = new ToolStripMenuItem();
        _menuReferral.Click += (_, _) => OpenReferral();
        _menuUsageTips.Click += (_, _) => OpenUsageTips();
        _menuPractice.Click += (_, _) => StartOnboarding(fromMenu: true);
        // Flips fixed presence. During coaching, SetOverlayPresenceMode refuses to switch away
        // from fixed.
        _menuOverlayFixed.Click += (_, _) => SetOverlayPresenceMode(!_overlay.IsFixedPresence);
        _menuSettings.Click += (_, _) => OpenSettings();
        _menuDictionary.Click += (_, _) => OpenPersonalDictionary();
        _menuTranscript.Click += (_, _) => ShowDictationResultPanel();
        _menuRedoLast.Click += (_, _) => EnterRedoReady();
        // The menu check is interactive: results and errors appear in dialogs, and a check already
        // running does not block it.
        _menuCheckUpdates.Click += (_, _) => _ = CheckAndNotifyAsync(interactive: true);
        _menuExit.Click += (_, _) => Shutdown();

        _trayMenu = new ContextMenuStrip();
        _trayMenu.Items.Add(_menuReferral);
        _trayMenu.Items.Add(_menuUsageTips);
        _trayMenu.Items.Add(_menuPractice);
        _trayMenu.Items.Add(new ToolStripSeparator());
        _trayMenu.Items.Add(_menuOverlayFixed);
        _trayMenu.Items.Add(new ToolStripSeparator());
        _trayMenu.Items.Add(_menuSettings);
        _trayMenu.Items.Add(_menuDictionary);
        _trayMenu.Items.Add(_menuTranscript);
        _trayMenu.Items.Add(_menuRedoLast);
        _trayMenu.Items.Add(_menuCheckUpdates);
        _trayMenu.Items.Add(new ToolStripSeparator());
        _trayMenu.Items.Add(_menuExit);
        // Recomputed each time the menu opens, so the redo item reflects the stored recording at
        // that moment. It stays disabled while the session is not idle.
        _trayMenu.Opening += (_, e) =>
        {
            if (_sessions.State != AppState.Idle)
            {
                _menuRedoLast.Enabled = false;
                return;
            }

            RefreshRedoAvailability();
        };
        _tray.ContextMenuStrip = _trayMenu;
        DarkMenu.Apply(_trayMenu);
        _tray.DoubleClick += (_, _) => OpenSettings();
        // A left click collapses or expands the overlay, the same as a click on the taskbar proxy.
        // The right-click menu comes from ContextMenuStrip.
        _tray.MouseUp += (_, e) =>
        {
            if (e.Button == MouseButtons.Left)
                _overlay.ToggleCollapseFromTaskbar();
        };

        // Given a delegate so every update check reads the current Config.
        _updates = new UpdateService(() => Config);
        _updateCheckTimer = new System.Windows.Forms.Timer();
        _updateCheckTimer.Tick += (_, _) => _ = CheckAndNotifyAsync(interactive: false);
        _updateApplyTimer = new System.Windows.Forms.Timer { Interval = UpdateApplyCheckIntervalMs };
        _updateApplyTimer.Tick += (_, _) => TryApplyStagedUpdateWhenIdle();

        _sessions.StateChanged += OnSessionStateChanged;
        _sessions.ProcessingStarted += OnProcessingStarted;
        _sessions.AudioLevelChanged += OnAudioLevelChanged;
        _sessions.Notify += OnSessionNotify;
        _sessions.ShowErrorDialog += ShowSessionErrorDialog;
        _sessions.DictationSucceeded += OnDictationSucceeded;
        _sessions.RedoSucceeded += OnRedoSucceeded;
        _sessions.UserNotice += OnSessionUserNotice;

        _hotkeys.HotkeyTriggered += OnHotkeyTriggered;

        // Both events are subscribed because either may come first. OnUiHostReadyOnce runs once
        // and removes both handlers.
        _uiHost.HandleCreated += OnUiHostReadyOnce;
        _uiHost.Load += OnUiHostReadyOnce;
        RefreshTrayTexts();
        RefreshTrayState();
        // A language switch retitles the menu items and the tray tooltip.
        Lang.Changed += OnLanguageChanged;
    }

    /// <summary>
    /// Second phase of startup, run once before the message loop starts; later calls do nothing. It
    /// forces the host handle, which runs OnUiHostReadyOnce (config save, probe scheduling, hotkey
    /// registration), then shows startup notices, may start onboarding, and starts the update,
    /// support inbox and license schedulers.
    /// </summary>
    internal void ActivateTray(bool showReadyBalloon)
    {
        if (_trayActivated)
            return;
        _trayActivated = true;
        // Reading Handle creates the window handle if needed, which raises HandleCreated and so
        // runs OnUiHostReadyOnce.
        _ = _uiHost.Handle;
        // Covers a handle that already existed, where HandleCreated will not fire again.
        if (!_uiInitialized && _uiHost.IsHandleCreated)
            OnUiHostReadyOnce(null, EventArgs.Empty);
        _tray.Visible = true;

        // After a restart from an automatic update, the accuracy notice and the ready balloon are
        // both skipped.
        bool restartedAfterUpdate = UpdateTimingRules.IsRestartAfterAutomaticUpdate(Environment.GetCommandLineArgs());
        LocalLlmBootstrap.RemoveCorruptedModels();
        MaybeStartSelectedLocalModelDownload(Config);
        if (!restartedAfterUpdate)
            MaybeShowAiAccuracyNotice();
        ApplyOverlayPresenceFromConfig();
        StartRedoExpiryScheduler();

        // From here on ReloadHotkeys shows failures at once. Failures found during
        // OnUiHostReadyOnce above were held in _pendingHotkeyNotice.
        _startupBalloonDone = true;
        // A held hotkey failure takes the place of the ready balloon, so only one balloon appears
        // at startup.
        if (_pendingHotkeyNotice != null)
        {
            var notice = _pendingHotkeyNotice;
            _pendingHotkeyNotice = null;
            ShowHotkeyFailureBalloon(notice);
        }
        else if (showReadyBalloon && !restartedAfterUpdate)
        {
            ShowTrayBalloon(Lang.T("balloon_tray_ready"));
        }

        MaybeStartFirstRunOnboarding();
        // Reads the post-update marker before the update scheduler starts, so the notice is queued
        // before any new check runs.
        PreparePostUpdateNotice();
        StartAutoUpdateScheduler();
        StartSupportInboxScheduler();
        StartLicenseRecheckScheduler();
        MaybeCheckReferralReward();
    }

    /// <summary>
    /// Shows a modal accuracy notice on every start until the user chooses to dismiss it
    /// permanently. Closing it any other way leaves the flag unset.
    /// </summary>
    private void MaybeShowAiAccuracyNotice()
    {
        if (Config.Ui.AiAccuracyNoticeDismissed)
            return;

        // RunOnUiSync blocks until the dialog closes. ActivateTray calls this before
        // Application.Run, and ShowDialog runs its own message loop.
        RunOnUiSync(() =>
        {
            using var notice = new AiAccuracyNoticeForm();
            notice.ShowDialog(_uiHost);
            if (!notice.DismissPermanently)
                return;

            // A failed save is only logged. The flag stays true in memory, so the notice does not
            // return during this run.
            Config.Ui.AiAccuracyNoticeDismissed = true;
            try
            {
                _configService.Save(Config);
            }
            catch (Exception ex)
            {
                AppLogger.Warn("Saving AiAccuracyNoticeDismissed failed: " + ex.Message);
            }
        });
    }

    private void MaybeStartFirstRunOnboarding()
    {
        if (Config.Ui.OnboardingCompleted)
            return;

        StartOnboarding(fromMenu: false);
    }

    /// <summary>
    /// Hides the icon, cancels any recording and, if an update was staged, hands it to the updater.
    /// Every error is swallowed so Application.Exit is always reached.
    /// </summary>
    internal void Shutdown()
    {
        AppLogger.Info("User requested exit");
        try
        {
            _tray.Visible = false;
            _sessions.CancelRecording();
            // A staged update that is not already being applied is applied on exit, with the
            // notice marker written so the next start shows it.
            if (_updateStaged && !_updateApplying)
                _updates.ApplyOnExit(WritePendingUpdateNotice);
        }
        catch
        {
        }

        Application.Exit();
    }

    private void ApplyLanguage(string? language)
    {
        Lang.Set(language);
    }

    /// <summary>
    /// Runs once the host has a handle. It resets the working directory, logs the install and data
    /// paths, saves Config (the startup gates may have changed it), arranges the hardware and ASR
    /// probe and registers hotkeys.
    /// </summary>
    private void OnUiHostReadyOnce(object? sender, EventArgs e)
    {
        if (_uiInitialized)
            return;
        _uiInitialized = true;
        _uiHost.HandleCreated -= OnUiHostReadyOnce;
        _uiHost.Load -= OnUiHostReadyOnce;

        Directory.SetCurrentDirectory(AppPaths.Root);
        AppLogger.Info($"{AppBranding.Name} install: {AppPaths.InstallRoot}");
        AppLogger.Info($"{AppBranding.Name} data: {AppPaths.DataRoot}");
        AppLogger.Info($"{AppBranding.Name} exe: {AppPaths.GetExecutablePath()}");
        EnsureUiHandles();

        ApplyStartup(silent: true);
        _configService.Save(Config);
        // In cloud-light mode recordings do not wait for the probe: readiness is marked complete
        // at once and the probe runs in the background, reusing a running task under the lock.
        // Otherwise StartupReadiness runs the probe, and WaitForProcessingReadinessAsync waits for
        // it before processing.
        if (CloudLightFeature.IsEnabled(Config))
        {
            StartupReadiness.MarkComplete();
            lock (_hardwareProbeGate)
            {
                if (_hardwareProbeTask == null || _hardwareProbeTask.IsCompleted)
                    _hardwareProbeTask = RunStartupHardwareAndAsrProbeAsync();
            }
        }
        else
            StartupReadiness.ScheduleProbe(() => RunStartupHardwareAndAsrProbeAsync());
        // Blocking health issues are only logged; they do not stop startup.
        RunStartupHealthCheck();
        ReloadHotkeys();
        AppLogger.Info($"{AppBranding.Name} started — hotkeys: {Config.Hotkeys.Profiles.Count} profil, lang={Lang.Current}, asr={AsrBackendResolver.EffectiveBackend(Config)}");
    }

    /// <summary>
    /// Logs blocking issues on one line, with each new line replaced by " | ".
    /// </summary>
    private void RunStartupHealthCheck()
    {
        var issues = EnvironmentHealth.Check(Config).Where(i => i.Blocking).ToList();
        if (issues.Count == 0)
            return;

        var message = EnvironmentHealth.FormatIssues(issues);
        AppLogger.Warn("Health check: " + message.Replace(Environment.NewLine, " | ", StringComparison.Ordinal));
    }

    private static void ShowError(string message) => AppLogger.Error(message);

    /// <summary>
    /// Process entry point. The wizard host exists only for the first-run or data-root dialogs and
    /// is disposed before the real host is built. Each gate that returns false ends the method
    /// before any tray UI exists.
    /// </summary>
    public static void Run(string[]? args = null)
    {
        using (var wizardHost = new HiddenHostForm())
        {
            var bootstrapService = new ConfigService(ensureDataDirectories: false);
            // Loaded without creating a file, so a first run can still be detected.
            var beforeWizard = bootstrapService.Load(false);

            if (FirstRunWizard.NeedsRun(beforeWizard))
            {
                // The wizard may replace the service through ref; false means the wizard was left
                // without finishing, and the app exits.
                if (!FirstRunWizard.Run(beforeWizard, ref bootstrapService))
                    return;
            }
            else
            {
                Lang.Set(beforeWizard.Ui.Language);
                // Existing users still pass the data-root check. The service is then rebuilt with
                // directory creation turned on.
                if (!DataRootSelectionGate.EnsureSelected(ref bootstrapService, wizardHost))
                    return;
                bootstrapService = new ConfigService(ensureDataDirectories: true);
            }
        }

        EnsureDataFolders();
        LocalAiArtifactCleanup.TryRemoveLegacyArtifacts();
        TempArtifactCleanup.TryRemoveOldArtifacts();
        AppLogger.Info($"{AppBranding.Name} launching — install={AppPaths.InstallRoot} data={AppPaths.DataRoot}");

        // Config is read again through a service that creates data directories, with
        // createIfMissing true.
        var service = new ConfigService(ensureDataDirectories: true);
        var config = service.Load(true);
        Lang.Set(config.Ui.Language);

        // Legal acceptance comes first, then the license check. Either one failing returns without
        // starting the host.
        if (!LegalAcceptanceGate.EnsureAccepted(config, service))
            return;
        if (!StartupLicenseGate.EnsureLicensed(config))
            return;

        LegalAcceptanceSync.TrySyncInBackground(config);
        // Saves whatever the gates changed before the host reads Config.
        service.Save(config);

        var host = new AppHost(config);
        // Activating before Run lets startup dialogs and balloons appear before the message loop
        // starts. Application.Run returns once Application.Exit is called.
        host.ActivateTray(showReadyBalloon: true);
        Application.Run(host);
    }

    private static void EnsureDataFolders()
    {
        Directory.CreateDirectory(AppPaths.DataRoot);
        Directory.CreateDirectory(AppPaths.Logs);
        Directory.CreateDirectory(AppPaths.Temp);
        Directory.CreateDirectory(AppPaths.Models);
    }

    /// <summary>
    /// Applies the StartupService settings from Config. Failures are logged and never thrown, so
    /// startup and settings saves carry on.
    /// </summary>
    private void ApplyStartup(bool silent)
    {
        try
        {
            StartupService.Apply(Config);
        }
        catch (Exception ex)
        {
            AppLogger.Error(ex.Message);
            if (!silent)
                AppLogger.Warn(ex.Message);
        }
    }

    /// <summary>
    /// Registers hotkeys from Config and reports newly failing chords once. Example: chords A and B
    /// fail at startup and both are reported; after a settings save A still fails and C now fails,
    /// so only C is reported.
    /// </summary>
    private void ReloadHotkeys()
    {
        _hotkeys.Register(Config);
        if (_hotkeys.RegistrationErrors.Count > 0)
            AppLogger.Warn(string.Join("; ", _hotkeys.RegistrationErrors));

        // Add returns true only for chords not seen before, so the filter keeps exactly the new
        // failures and remembers them in the same step.
        var newlyFailed = _hotkeys.FailedChords.Where(_notifiedHotkeyFailures.Add).ToList();
        if (newlyFailed.Count == 0)
            return;

        var message = Lang.T("notify_hotkey_register_failed", string.Join(", ", newlyFailed));
        if (_startupBalloonDone)
            ShowHotkeyFailureBalloon(message);
        else
            _pendingHotkeyNotice = message;
    }

    /// <summary>
    /// Shows an 8000 ms warning balloon; any exception from the tray icon is ignored.
    /// </summary>
    private void ShowHotkeyFailureBalloon(string text)
    {
        try
        {
            _tray.ShowBalloonTip(8000, AppBranding.Name, text, ToolTipIcon.Warning);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Disposes in order: the language handler, the local LLM host, timers and popups, the license
    /// scheduler, hotkeys and the shared hook threads, then the tray, forms and overlay, and last
    /// the UI host whose handle the others depend on.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (_disposed)
            return;
        if (disposing)
        {
            _disposed = true;
            Lang.Changed -= OnLanguageChanged;
            LocalLlmWarmHost.Shutdown();
            _overlayConfigSaveTimer.Dispose();
            _updateCheckTimer.Dispose();
            _updateApplyTimer.Dispose();
            _updateNoticeForm?.Dispose();
            _supportInboxTimer?.Dispose();
            StopLicenseRecheckScheduler();
            _trayEduTimer?.Dispose();
            _trayEduForm?.Dispose();
            _hotkeys.Dispose();
            GlobalKeyboardHook.Shared.EscapePressed -= OnEscapePressed;
            GlobalKeyboardHook.Shared.Dispose();
            HotkeyActionThread.Shared.Dispose();
            KeyboardHookThread.Shared.Dispose();
            _tray?.Dispose();
            _settingsForm?.Dispose();
            _taskbarPresence?.Dispose();
            _overlay.Dispose();
            _uiHost.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Quick-add hotkey. It captures the foreground selection, validates it and opens a prefilled
    /// dictionary entry. After the capture, ConfigureAwait(false) leaves the code on a pool thread,
    /// which is why each UI step goes through RunOnUi or RunOnUiSync.
    /// </summary>
    private async Task AddSelectionFromForegroundToDictionaryAsync()
    {
        if (Interlocked.CompareExchange(ref _quickAddInProgress, 1, 0) != 0)
        {
            AppLogger.Info("QuickAdd capture: hotkey ignored (capture already in progress)");
            return;
        }

        AppLogger.Info("QuickAdd capture: hotkey fired (utility:add_to_dictionary)");
        try
        {
            var capture = await ForegroundSelectionCapture.CaptureAsync().ConfigureAwait(false);
            if (capture.Status == SelectionCaptureStatus.Failed)
            {
                AppLogger.Warn("QuickAdd capture: branch = Failed → dictionary_add_failed balloon");
                RunOnUi(() => ShowTrayBalloon(Lang.T("dictionary_add_failed")));
                return;
            }

            if (capture.Status == SelectionCaptureStatus.NoSelection)
            {
                AppLogger.Info("QuickAdd capture: branch = NoSelection → no_selection balloon");
                RunOnUi(() => ShowTrayBalloon(Lang.T("dictionary_quickadd_no_selection")));
                return;
            }

            // Trimming can leave nothing, for example when the selection was only spaces; that
            // case is reported as no selection.
            var from = TranscriptSelection.TrimForDictionary(capture.Text);
            if (from.Length == 0)
            {
                AppLogger.Info("QuickAdd capture: branch = NoSelection (trimmed to empty) → no_selection balloon");
                RunOnUi(() => ShowTrayBalloon(Lang.T("dictionary_quickadd_no_selection")));
                return;
            }

            // Any text that fails validation is reported with the too-long balloon.
            if (!TranscriptSelection.IsValidForDictionary(from))
            {
                AppLogger.Info($"QuickAdd capture: branch = TooLong (len={from.Length}) → too_long balloon");
                RunOnUi(() => ShowTrayBalloon(Lang.T("dictionary_quickadd_too_long")));
                return;
            }

            AppLogger.Info("QuickAdd capture: branch = Success → opening add dialog");
            // Synchronous, so the finally block releases the flag only after the dialog closes.
            // Hotkey presses during the dialog are ignored.
            RunOnUiSync(() => ShowDictionaryQuickAddDialog(from));
        }
        catch (Exception ex)
        {
            AppLogger.Error($"dictionary_add_failed: {ex}");
            RunOnUi(() => ShowTrayBalloon(Lang.T("dictionary_add_failed")));
        }
        finally
        {
            // Reset on every path, exceptions included, so a failure cannot leave quick-add
            // blocked.
            Interlocked.Exchange(ref _quickAddInProgress, 0);
        }
    }

    /// <summary>
    /// Opens a modal entry dialog with the captured text and an empty target, then adds the entry.
    /// On a duplicate, TryAdd asks through the callback; a false result returns without any
    /// balloon.
    /// </summary>
    private void ShowDictionaryQuickAddDialog(string from)
    {
        try
        {
            var draft = new UserDictionaryEntry
            {
                From = from,
                To = string.Empty,
                Match = "whole_word",
                Case = "smart",
                Language = "all",
            };

            using var form = new PersonalDictionaryEntryForm(draft, isNew: true);
            // The dialog is opened from a hotkey while another program is in front, so it is made
            // topmost, centred, and pulled forward once shown.
            form.TopMost = true;
            form.StartPosition = FormStartPosition.CenterScreen;
            form.Shown += (_, _) => BringDialogToForeground(form);
            if (form.ShowDialog(_uiHost) != DialogResult.OK || form.Entry == null)
                return;

            // The callback receives the duplicate's From text and returns true only when the user
            // answers Yes to the overwrite warning.
            if (!DictionaryQuickAdd.TryAdd(form.Entry, fromName =>
                    DarkDialog.Show(
                        Lang.T("dictionary_warn_duplicate", fromName),
                        Lang.T("dictionary_title"),
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Warning) == DialogResult.Yes))
            {
                return;
            }

            ShowTrayBalloon(Lang.T("dictionary_quickadd_success", form.Entry.From, form.Entry.To));
        }
        catch (Exception ex)
        {
            AppLogger.Error($"dictionary_add_failed: {ex}");
            ShowTrayBalloon(Lang.T("dictionary_add_failed"));
        }
    }

    /// <summary>
    /// Restores a minimized dialog, then activates, raises and focuses it. Failures are only
    /// logged.
    /// </summary>
    private static void BringDialogToForeground(Form form)
    {
        try
        {
            if (form.WindowState == FormWindowState.Minimized)
                form.WindowState = FormWindowState.Normal;
            form.Activate();
            form.BringToFront();
            form.Focus();
        }
        catch (Exception ex)
        {
            AppLogger.Warn("BringDialogToForeground failed: " + ex.Message);
        }
    }

    /// <summary>
    /// While startup is incomplete it returns the readiness probe task. With a complete cached
    /// bench it returns an already completed task. Otherwise it returns the running probe, or
    /// starts a new one under the lock, so at most one probe runs at a time.
    /// </summary>
    private Task GetOrRunHardwareProbeAsync()
    {
        if (!StartupReadiness.IsComplete)
            return StartupReadiness.GetProbeTask();

        if (HardwareBenchService.HasCompleteBenchResult(Config))
            return Task.CompletedTask;

        Task probeTask;
        lock (_hardwareProbeGate)
        {
            probeTask = _hardwareProbeTask;
            if (probeTask == null || probeTask.IsCompleted)
            {
                _hardwareProbeTask = RunStartupHardwareAndAsrProbeAsync();
                probeTask = _hardwareProbeTask;
            }
        }

        return probeTask;
    }

    /// <summary>
    /// Opening settings starts a probe only when no complete bench result exists yet.
    /// </summary>
    private void BeginHardwareProbeForSettings()
    {
        if (HardwareBenchService.HasCompleteBenchResult(Config))
            return;

        _settingsForm?.SetHardwareProbing(true);
        _ = RunHardwareProbeForSettingsUiAsync();
    }

    /// <summary>
    /// User-requested re-measure; unlike BeginHardwareProbeForSettings it always runs.
    /// </summary>
    public void RequestHardwareRemeasure()
    {
        _settingsForm?.SetHardwareProbing(true);
        _ = RunHardwareRemeasureForSettingsUiAsync();
    }

    /// <summary>
    /// Stores the bench, applies backend rules, saves, then reloads so Config matches what is on
    /// disk. Progress and the final form refresh go through the UI thread. Errors are logged, and
    /// FinishHardwareProbeForSettingsUi runs either way.
    /// </summary>
    private async Task RunHardwareProbeForSettingsUiAsync()
    {
        try
        {
            var progress = new Progress<int>(pct => RunOnUi(() => _settingsForm?.SetHardwareProbeProgress(pct)));
            var bench = await HardwareProbeService.ProbeBenchAsync(Config, progress).ConfigureAwait(false);
            HardwareProbeService.StoreBenchResult(Config, bench);
            HardwareSuggestionService.EnforceBackendRules(Config);
            RuntimeProfileResolver.SyncAsrBackendFromRuntimeProfile(Config);
            _configService.Save(Config);
            Config = _configService.Load(createIfMissing: true);
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Settings hardware probe: " + ex.Message);
        }

        FinishHardwareProbeForSettingsUi();
    }

    private async Task RunHardwareRemeasureForSettingsUiAsync()
    {
        try
        {
            // Waits for any startup probe still running, so two benches never run together and the
            // older result cannot overwrite the new one.
            Task? pendingProbe;
            lock (_hardwareProbeGate)
                pendingProbe = _hardwareProbeTask;

            if (pendingProbe != null && !pendingProbe.IsCompleted)
                await pendingProbe.ConfigureAwait(false);

            var progress = new Progress<int>(pct => RunOnUi(() => _settingsForm?.SetHardwareProbeProgress(pct)));
            var bench = await HardwareBenchService.RunAsync(Config, progress).ConfigureAwait(false);
            HardwareProbeService.StoreBenchResult(Config, bench);
            HardwareSuggestionService.EnforceBackendRules(Config);
            RuntimeProfileResolver.SyncAsrBackendFromRuntimeProfile(Config);
            _configService.Save(Config);
            Config = _configService.Load(createIfMissing: true);
            // An incomplete bench with working GPU speech recognition but no runnable local model
            // bench leads to an offer to download the model and bench again.
            if (!bench.IsComplete && bench.WhisperGpuOk && !HardwareBenchState.CanRunGemmaBench(Config))
                await OfferGemmaModelDownloadThenBenchAsync(progress).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Settings hardware remeasure: " + ex.Message);
        }

        FinishHardwareProbeForSettingsUi();
    }

    /// <summary>
    /// Asks for consent on the UI thread and waits for the answer. It then downloads the selected
    /// local model, feeding progress to the settings form. A failed download shows a warning; a
    /// successful one is followed by a new bench, save, reload and warm-policy update.
    /// </summary>
    private async Task OfferGemmaModelDownloadThenBenchAsync(IProgress<int>? progress)
    {
        var definition = LocalLlmModelCatalog.GetDefinition(
            LocalLlmModelCatalog.NormalizeId(Config.Ai.LocalModel));
        var modelName = Lang.T(definition.SettingsLangKey);
        // RunOnUiSync hands the dialog result back to this pool thread.
        var consent = RunOnUiSync(() => DarkDialog.Show(
            Lang.T("hardware_bench_model_missing_prompt", modelName),
            AppBranding.Name,
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Information));

        if (consent != DialogResult.Yes)
            return;

        bool downloaded;
        try
        {
            downloaded = await DependencyBootstrap.RunSelectedLocalModelBootstrapAsync(
                Config,
                status => RunOnUi(() => _settingsForm?.SetHardwareProbeProgress(status.Percent)),
                CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Hardware bench model download failed: " + ex.Message);
            downloaded = false;
        }

        if (!downloaded)
        {
            RunOnUi(() => TopmostMessageBox.Show(
                Lang.T("hardware_bench_model_download_failed"),
                AppBranding.Name,
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning));
            return;
        }

        var bench = await HardwareProbeService.ProbeBenchAsync(Config, progress).ConfigureAwait(false);
        HardwareProbeService.StoreBenchResult(Config, bench);
        HardwareSuggestionService.EnforceBackendRules(Config);
        RuntimeProfileResolver.SyncAsrBackendFromRuntimeProfile(Config);
        _configService.Save(Config);
        Config = _configService.Load(createIfMissing: true);
        LocalLlmWarmHost.ApplyPolicy(Config, null);
    }

    /// <summary>
    /// Fire-and-forget. It shows 100 %, keeps that state for 400 ms, then clears the probing flag
    /// and reloads the form from the current Config. The form is checked again because it may have
    /// closed during the delay.
    /// </summary>
    private async void FinishHardwareProbeForSettingsUi()
    {
        RunOnUi(() => _settingsForm?.SetHardwareProbeProgress(100));
        try
        {
            await Task.Delay(400).ConfigureAwait(false);
        }
        catch
        {
        }

        RunOnUi(() =>
        {
            if (_settingsForm != null && !_settingsForm.IsDisposed)
            {
                _settingsForm.SetHardwareProbing(false);
                _settingsForm.ReloadFromConfig(Config);
            }
        });
    }

    /// <summary>
    /// Startup probe. It benches only when no complete result is cached or when forced, detects a
    /// dedicated GPU once, syncs the ASR backend, and applies suggested settings unless the user
    /// overrode them. It then saves, applies the warm policy, waits for model prewarm and finishes
    /// any pending bench. Any exception switches to safe fallback values.
    /// </summary>
    private async Task RunStartupHardwareAndAsrProbeAsync(bool forceHardwareProbe = false)
    {
        try
        {
            if (forceHardwareProbe || !HardwareBenchService.HasCompleteBenchResult(Config))
            {
                var bench = await HardwareProbeService.ProbeBenchAsync(Config).ConfigureAwait(false);
                HardwareProbeService.StoreBenchResult(Config, bench);
            }
            else
            {
                AppLogger.Info(
                    $"Hardware tier cached: {Config.Engine.Hardware.DetectedTier} " +
                    $"(whisper_gpu={Config.Engine.Hardware.WhisperGpuProbeOk}, local_ai={Config.Engine.Hardware.LocalAiBenchTier ?? "pending"})");
            }

            // Detection runs only while the value is null, so it happens once and the result stays
            // in Config afterwards.
            if (!Config.Engine.Hardware.DedicatedGpuPresent.HasValue)
            {
                Config.Engine.Hardware.DedicatedGpuPresent = DedicatedGpuDetector.HasDedicatedNvidiaOrAmd();
                if (RuntimeProfileResolver.TryUpgradeRuntimeProfileForDedicatedGpu(Config))
                    AppLogger.Info("Runtime profile upgraded to dedicated GPU (dedicated NVIDIA/AMD detected)");
            }

            RuntimeProfileResolver.SyncAsrBackendFromRuntimeProfile(Config);
            // If the user has overridden suggestions, their choices are kept and only the backend
            // rules are enforced.
            if (!Config.Engine.Hardware.UserOverrodeSuggestions)
                HardwareSuggestionService.TryApplySuggestedSettings(Config);
            else
                HardwareSuggestionService.EnforceBackendRules(Config);

            WhisperBundleInstaller.RemoveLegacyServerArtifacts(AppPaths.Resolve("./engines/whisper"));
            _configService.Save(Config);
            LocalLlmWarmHost.ApplyPolicy(Config);
            // Prewarm and the pending bench are awaited, so callers that await this probe also
            // wait for them.
            await CompleteBootModelFilePrewarmAsync().ConfigureAwait(false);
            await TryCompletePendingGemmaBenchAsync().ConfigureAwait(false);

            var effectiveTier = RuntimeProfileResolver.GetEffectiveTier(Config);
            AppLogger.Info(
                $"Hardware detected: {Config.Engine.Hardware.DetectedTier}; " +
                $"runtime profile: {Config.Engine.Hardware.RuntimeProfile}; " +
                $"effective: {effectiveTier}; " +
                $"ASR: {AsrBackendResolver.EffectiveBackend(Config)}");
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Startup hardware/ASR probe error: " + ex.Message);
            // Fallback: a weak tier without GPU speech recognition when no complete bench exists,
            // Vulkan off and a CPU backend. This is saved, and prewarm still runs.
            if (!HardwareBenchService.HasCompleteBenchResult(Config))
                HardwareProbeService.StoreProbeResult(Config, new HardwareProbeService.ProbeResult("weak", false));
            Config.Engine.Hardware.VulkanComputeAvailable = false;
            Config.Engine.Asr.Backend = "cpu";
            RuntimeProfileResolver.SyncAsrBackendFromRuntimeProfile(Config);
            _configService.Save(Config);
            LocalLlmWarmHost.ApplyPolicy(Config);
            await CompleteBootModelFilePrewarmAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Waits for the local model file to be pre-read, bounded by the model's server startup
    /// timeout. The tray shows a preparing state before the wait and is refreshed after it. The
    /// ready balloon appears only if prewarm has actually finished.
    /// </summary>
    private async Task CompleteBootModelFilePrewarmAsync()
    {
        if (!LocalLlmWarmRules.IsLocalLlmEnabled(Config))
            return;
        if (LocalLlmWarmHost.IsModelFilePrewarmReady(Config))
            return;

        RunOnUi(RefreshTrayState);
        var definition = LocalLlmModelCatalog.GetDefinition(Config.Ai.LocalModel);
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(definition.ServerStartupTimeoutSeconds));
        try
        {
            await LocalLlmWarmHost.WaitForModelFilePrewarmAsync(cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            AppLogger.Warn("Boot: modellfájl RAM-cache előmelegítés timeout.");
        }

        RunOnUi(() =>
        {
            RefreshTrayState();
            if (LocalLlmWarmHost.IsModelFilePrewarmReady(Config))
                ShowTrayBalloon(Lang.T("notify_boot_prewarm_ready"));
        });
    }

    /// <summary>
    /// Finishes a bench whose local-model phase was left pending, once that model can run. Only a
    /// complete result is stored. Exceptions are logged.
    /// </summary>
    private async Task TryCompletePendingGemmaBenchAsync()
    {
        try
        {
            if (HardwareBenchService.HasCompleteBenchResult(Config))
                return;
            if (!HardwareBenchState.IsGemmaBenchPending(Config.Engine.Hardware))
                return;
            if (!HardwareBenchState.CanRunGemmaBench(Config))
                return;

            AppLogger.Info("Hardware bench: completing pending Gemma phase after model/engine ready");
            var bench = await HardwareProbeService.ProbeBenchAsync(Config).ConfigureAwait(false);
            if (!bench.IsComplete)
                return;

            HardwareProbeService.StoreBenchResult(Config, bench);
            RuntimeProfileResolver.SyncAsrBackendFromRuntimeProfile(Config);
            HardwareSuggestionService.EnforceBackendRules(Config);
            _configService.Save(Config);
            LocalLlmWarmHost.ApplyPolicy(Config);
            RunOnUi(() =>
            {
                if (_settingsForm != null && !_settingsForm.IsDisposed)
                    _settingsForm.ReloadFromConfig(Config);
            });
            AppLogger.Info("Hardware bench completed: tier=" + bench.Tier);
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Pending Gemma bench: " + ex.Message);
        }
    }

    /// <summary>
    /// Errors that prove the token is genuinely no longer usable. Transient trouble (network,
    /// host pool) is deliberately absent — those must never show the "subscribe" screen.
    /// </summary>
    internal static bool IsDefinitiveLicenseFailure(string errorKey)
    {
        return errorKey == "trial_expired"
            || errorKey == "license_expired"
            || errorKey == "license_revoked"
            || errorKey == "license_other_machine"
            || errorKey == "license_invalid";
    }

    /// <summary>
    /// A six-hour repeating recheck, plus a one-minute delayed recheck after each resume from
    /// sleep. Dispose stops both through StopLicenseRecheckScheduler.
    /// </summary>
    private void StartLicenseRecheckScheduler()
    {
        _licenseRecheckTimer = new System.Windows.Forms.Timer
        {
            Interval = (int)Math.Min(LicenseRecheckInterval.TotalMilliseconds, int.MaxValue),
        };
        _licenseRecheckTimer.Tick += (_, _) => _ = RecheckLicenseAsync("interval");
        _licenseRecheckTimer.Start();
        Microsoft.Win32.SystemEvents.PowerModeChanged += OnPowerModeChangedForLicense;
    }

    private void StopLicenseRecheckScheduler()
    {
        Microsoft.Win32.SystemEvents.PowerModeChanged -= OnPowerModeChangedForLicense;
        _licenseRecheckTimer?.Dispose();
        _licenseRecheckTimer = null;
        _licenseRecheckDelayTimer?.Dispose();
        _licenseRecheckDelayTimer = null;
    }

    private void OnPowerModeChangedForLicense(object? sender, Microsoft.Win32.PowerModeChangedEventArgs e)
    {
        // Only Resume schedules a recheck. The work is marshalled to the UI thread because it
        // creates a Forms timer.
        if (e.Mode == Microsoft.Win32.PowerModes.Resume)
            RunOnUi(() => ScheduleLicenseRecheck(LicenseRecheckAfterResume, "resume"));
    }

    /// <summary>
    /// One-shot delayed recheck. Disposing the previous delay timer drops any recheck still
    /// pending, so at most one delayed recheck waits; for example, a second resume inside the
    /// minute restarts the wait. The interval is at least 1000 ms, so a 200 ms delay becomes one
    /// second.
    /// </summary>
    private void ScheduleLicenseRecheck(TimeSpan delay, string reason)
    {
        _licenseRecheckDelayTimer?.Dispose();

        // Capture the local timer in the lambda, never the field: if a newer retry replaces
        // _licenseRecheckDelayTimer while this timer is pending, the field would point at the newer one.
        var timer = new System.Windows.Forms.Timer
        {
            Interval = (int)Math.Max(1000, delay.TotalMilliseconds),
        };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            timer.Dispose();

            // Clears the field only if it still points at this timer, so a newer pending retry is
            // not lost.
            if (_licenseRecheckDelayTimer == timer)
                _licenseRecheckDelayTimer = null;

            _ = RecheckLicenseAsync(reason);
        };

        _licenseRecheckDelayTimer = timer;
        timer.Start();
    }

    /// <summary>
    /// Runs the license check on the thread pool and continues on the calling UI thread through
    /// ConfigureAwait(true). On a definitive failure it shows the matching gate; if the gate does
    /// not continue, the app exits. Transient failures and busy moments reschedule instead.
    /// </summary>
    private async Task RecheckLicenseAsync(string reason)
    {
        // Returns early after disposal, while a gate is open, or when another recheck runs;
        // Exchange returns the previous value, so 1 means taken.
        if (_disposed || _licenseGateOpen || Interlocked.Exchange(ref _licenseRecheckRunning, 1) == 1)
            return;

        try
        {
            // Capture on the UI thread: Config is reassigned by config-save handlers.
            var config = Config;
            var (ok, errorKey) = await Task.Run(() =>
            {
                var valid = CloudLicenseClient.EnsureLicensed(config, out var key);
                return (valid, key);
            }).ConfigureAwait(true);

            if (ok)
            {
                AppLogger.Info($"License recheck OK ({reason}).");
                return;
            }

            AppLogger.Warn($"License recheck failed ({reason}): {errorKey}");
            if (!IsDefinitiveLicenseFailure(errorKey))
            {
                // Network / host pool hiccup — retry soon, never show the subscribe screen.
                ScheduleLicenseRecheck(LicenseRecheckTransientRetry, reason + "+retry");
                return;
            }

            // Busy means the session is not idle or any visible modal form is open; the recheck is
            // retried in one minute.
            if (_sessions.State != AppState.Idle || Application.OpenForms.Cast<Form>()
                    .Any(f => f.Visible && f.Modal))
            {
                ScheduleLicenseRecheck(LicenseRecheckBusyRetry, reason + "+busy");
                return;
            }

            // Set before the gate appears, because gate dialogs run a nested message loop in which
            // timer ticks could start another recheck.
            _licenseGateOpen = true;
            try
            {
                // An expired trial or license opens the subscribe form, another machine opens the
                // move offer, and revoked or invalid licenses yield false.
                bool continueAfterGate = errorKey switch
                {
                    "trial_expired" or "license_expired" => StartupLicenseGate.ShowSubscribeForm(
                        Config,
                        _uiHost,
                        true),
                    "license_other_machine" => StartupLicenseGate.OfferMoveToThisDevice(
                        Config,
                        UserLicenseStore.LoadProfile().SupportId,
                        _uiHost),
                    _ => false,
                };

                if (!continueAfterGate)
                {
                    // Expired and other-machine keys have already had their own screen, so only
                    // the remaining keys show the fatal error before exiting.
                    if (errorKey is not ("trial_expired" or "license_expired" or "license_other_machine"))
                        StartupLicenseGate.ShowFatalError(errorKey, UserLicenseStore.LoadProfile().SupportId, _uiHost);
                    AppLogger.Info($"License recheck: not continued ({errorKey}) — exiting.");
                    Shutdown();
                }
            }
            finally
            {
                _licenseGateOpen = false;
            }
        }
        catch (Exception ex)
        {
            AppLogger.Warn($"License recheck error ({reason}): {ex.Message}");
        }
        finally
        {
            Interlocked.Exchange(ref _licenseRecheckRunning, 0);
        }
    }

    /// <summary>
    /// Starts at most one background download of the selected local model, guarded by the lock.
    /// Returns at once when no download is needed.
    /// </summary>
    private void MaybeStartSelectedLocalModelDownload(AppConfig config)
    {
        if (!DependencyBootstrap.NeedsSelectedLocalModel(config))
            return;

        lock (_localModelDownloadGate)
        {
            if (_localModelDownloadTask != null && !_localModelDownloadTask.IsCompleted)
                return;

            _localModelDownloadTask = DownloadSelectedLocalModelInBackgroundAsync(config);
        }
    }

    /// <summary>
    /// Shows an info balloon at the start. On success it shows the ready balloon and tries to
    /// finish a pending bench; failures are only logged.
    /// </summary>
    private async Task DownloadSelectedLocalModelInBackgroundAsync(AppConfig config)
    {
        RunOnUi(() => _tray.ShowBalloonTip(4000, "GarriRa", Lang.T("notify_local_model_downloading"), ToolTipIcon.Info));
        try
        {
            if (await DependencyBootstrap.RunSelectedLocalModelBootstrapAsync(config, _ => { }, CancellationToken.None)
                    .ConfigureAwait(false))
            {
                RunOnUi(() =>
                    _tray.ShowBalloonTip(4000, AppBranding.Name, Lang.T("notify_local_model_ready"), ToolTipIcon.Info));
                _ = TryCompletePendingGemmaBenchAsync();
            }
            else if (!string.IsNullOrWhiteSpace(DependencyBootstrap.LastError))
            {
                AppLogger.Warn("Background local model download failed: " + DependencyBootstrap.LastError);
            }
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Background local model download failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Runs after settings change the local model while local AI is on. It marks the overlay busy
    /// while the server swaps models, then waits for file prewarm within the model's timeout and
    /// reports ready. A failure shows the error and reapplies the warm policy. The busy state is
    /// always cleared in finally.
    /// </summary>
    private async Task CompleteModelSwitchUxAsync()
    {
        RunOnUiSync(() =>
        {
            _overlay.SetModelSwitchBusy(true);
            RefreshTrayState();
        });

        try
        {
            await LocalLlmWarmHost.WaitForServerSwapAsync().ConfigureAwait(false);
            // A swap that completes with no shared server running is treated as a failure.
            if (!LocalLlmChatClient.IsSharedRunning)
                throw new InvalidOperationException("llama-server router is not running.");

            RunOnUiSync(() => _overlay.SetModelSwitchPhase("overlay_model_preparing"));
            var definition = LocalLlmModelCatalog.GetDefinition(Config.Ai.LocalModel);
            using var prewarmCts = new CancellationTokenSource(
                TimeSpan.FromSeconds(definition.ServerStartupTimeoutSeconds));
            try
            {
                await LocalLlmWarmHost.WaitForModelFilePrewarmAsync(prewarmCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (prewarmCts.IsCancellationRequested)
            {
                // A prewarm timeout is logged but does not count as a failure.
                AppLogger.Warn("Model switch: file prewarm timeout — proceeding.");
            }

            RunOnUiSync(() =>
                _tray.ShowBalloonTip(4000, AppBranding.Name, Lang.T("notify_model_switch_ready"), ToolTipIcon.Info));
        }
        catch (Exception ex)
        {
            AppLogger.Warn($"Model switch: {ex.Message}");
            RunOnUiSync(() =>
                _tray.ShowBalloonTip(
                    5000,
                    AppBranding.Name,
                    Lang.T("notify_model_switch_failed", ex.Message),
                    ToolTipIcon.Warning));
            LocalLlmWarmHost.ApplyPolicy(Config);
        }
        finally
        {
            RunOnUiSync(() =>
            {
                _overlay.SetModelSwitchBusy(false);
                RefreshTrayState();
            });
        }
    }

    /// <summary>
    /// Starts the coach, or brings an existing one forward. Before showing it, the overlay is
    /// pinned, result-panel auto-show is turned on, the tone is captured, privacy is suspended, raw
    /// style is forced and the pin is locked. All of this is restored on close, or at once if
    /// creating the coach fails.
    /// </summary>
    internal void StartOnboarding(bool fromMenu)
    {
        RunOnUi(() =>
        {
            if (_onboarding != null && !_onboarding.IsDisposed)
            {
                FormPlacement.BringToForeground(_onboarding);
                return;
            }

            try
            {
                EnsureOverlayVisibleForCoach();
                EnsureResultPanelAutoShowForCoach();
                // ??= keeps an earlier snapshot if one was never restored.
                _coachToneBefore ??= CoachToneSession.Capture(Config);
                SuspendPrivacyForCoach();
                ForceRawStyleForCoach();
                LockPresencePinForCoach();

                _onboarding = new OnboardingCoachForm(
                    () => _overlay.GetAnchorBounds(),
                    skipIntro: false);
                _onboarding.Finished += OnOnboardingFinished;
                _onboarding.FormClosed += OnOnboardingClosed;
                _onboarding.TryCueChanged += OnOnboardingTryCueChanged;
                _onboarding.CueHoverChanged += OnOnboardingCueHoverChanged;
                _onboarding.CueStartStopRequested += OnOnboardingCueStartStopRequested;
                // Hovering the overlay's start button emphasizes the coach cue; OnOnboardingClosed
                // unsubscribes this.
                _overlay.StartStopHoverChanged += OnOverlayStartStopHoverForCoach;
                _onboarding.Show(_uiHost);
                FormPlacement.BringToForeground(_onboarding);
            }
            catch (Exception ex)
            {
                AppLogger.Warn("Onboarding start failed: " + ex.Message);
                _onboarding = null;
                RestoreCoachSessionState();
            }
        });
    }

    /// <summary>
    /// Remembers the presence mode only once, through ??=, then pins the overlay.
    /// </summary>
    private void EnsureOverlayVisibleForCoach()
    {
        _coachPresenceBefore ??= Config.Ui.Overlay.PresenceMode;
        SetOverlayPresenceMode(fixedPresence: true);
    }

    /// <summary>
    /// Locks the pin and disables the tray item. While locked, SetOverlayPresenceMode refuses auto
    /// presence.
    /// </summary>
    private void LockPresencePinForCoach()
    {
        _coachLocksActive = true;
        _overlay.SetPresencePinLocked(true);
        _menuOverlayFixed.Enabled = false;
        RefreshOverlayMenuState();
    }

    /// <summary>
    /// Turns on result-panel auto-show for the coach. RestoreCoachSessionState does not turn it
    /// back off. If it is already on, nothing is saved.
    /// </summary>
    private void EnsureResultPanelAutoShowForCoach()
    {
        if (Config.Output.ShowResultPanelAfterDictation)
            return;

        Config.Output.ShowResultPanelAfterDictation = true;
        try
        {
            _configService.Save(Config);
            AppLogger.Info("Dictation result panel auto-show enabled for interactive coach.");
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Saving ShowResultPanelAfterDictation for coach failed: " + ex.Message);
        }

        if (_dictationResultPanel != null && !_dictationResultPanel.IsDisposed)
            _dictationResultPanel.ReloadFromConfig(Config);
        if (_settingsForm != null && !_settingsForm.IsDisposed)
            _settingsForm.ReloadFromConfig(Config);
    }

    /// <summary>
    /// Remembers whether privacy was on, turns it off if so, and locks the toggle either way. The
    /// restore step turns it back on.
    /// </summary>
    private void SuspendPrivacyForCoach()
    {
        _coachPrivacyWasOn = ContextPresetService.IsPrivacyActive(Config);
        if (_coachPrivacyWasOn)
        {
            SetPrivacyModeCore(false);
            AppLogger.Info("Privacy suspended for interactive coach.");
        }

        _overlay.SetPrivacyToggleLocked(true);
    }

    /// <summary>
    /// Forces raw tone, locks tone buttons to raw and re-syncs the toolbar and settings form.
    /// </summary>
    private void ForceRawStyleForCoach()
    {
        RefinePrompts.ApplyDictationTone(Config, "raw");
        _overlay.SetTonesLockedToRaw(true);
        _overlay.SyncAiToolbarFromConfig(Config, _sessions.ActiveProfileId ?? Config.Output.LastDictationMode);

        if (_settingsForm != null && !_settingsForm.IsDisposed)
            _settingsForm.ReloadFromConfig(Config);

        AppLogger.Info("AI style forced to raw for interactive coach.");
    }

    /// <summary>
    /// Undoes the coach locks. The lock flag is cleared before SetOverlayPresenceMode, which would
    /// otherwise ignore a return to auto. Each snapshot field is cleared before it is used, so a
    /// second call restores nothing.
    /// </summary>
    private void RestoreCoachSessionState()
    {
        _overlay.SetCoachStartStopCue(false);
        _overlay.SetPrivacyToggleLocked(false);
        _overlay.SetPresencePinLocked(false);
        _overlay.SetTonesLockedToRaw(false);
        _menuOverlayFixed.Enabled = true;
        _coachLocksActive = false;

        if (_coachPrivacyWasOn)
        {
            _coachPrivacyWasOn = false;
            SetPrivacyModeCore(true);
            AppLogger.Info("Privacy restored after interactive coach.");
        }

        if (_coachPresenceBefore != null)
        {
            var restoreFixed = OverlayPresenceMode.IsFixed(_coachPresenceBefore);
            _coachPresenceBefore = null;
            SetOverlayPresenceMode(restoreFixed);
            AppLogger.Info($"Overlay presence restored after coach: {Config.Ui.Overlay.PresenceMode}");
        }

        if (_coachToneBefore != null)
        {
            var savedTone = _coachToneBefore;
            _coachToneBefore = null;
            CoachToneSession.RestoreTone(Config, savedTone);
            _overlay.SyncAiToolbarFromConfig(Config, _sessions.ActiveProfileId ?? Config.Output.LastDictationMode);

            if (_settingsForm != null && !_settingsForm.IsDisposed)
                _settingsForm.ReloadFromConfig(Config);

            try
            {
                _configService.Save(Config);
            }
            catch (Exception ex)
            {
                AppLogger.Warn("Saving style after coach failed: " + ex.Message);
            }

            AppLogger.Info($"AI style restored after coach: {Config.Ai.Style}");
        }

        RefreshOverlayMenuState();
    }

    /// <summary>
    /// Only hiding the cue acts here; showing it is driven by hover events.
    /// </summary>
    private void OnOnboardingTryCueChanged(object? sender, bool show)
    {
        RunOnUi(() =>
        {
            if (!show)
            {
                _overlay.SetCoachStartStopCue(false);
                _onboarding?.SetCueEmphasize(false);
            }
        });
    }

    private void OnOnboardingCueHoverChanged(object? sender, bool hovering)
    {
        RunOnUi(() => _overlay.SetCoachStartStopCue(hovering));
    }

    /// <summary>
    /// The coach's start button behaves exactly like the record hotkey.
    /// </summary>
    private void OnOnboardingCueStartStopRequested(object? sender, EventArgs e)
    {
        RunOnUi(HandleRecordingToggle);
    }

    private void OnOverlayStartStopHoverForCoach(bool hovering)
    {
        if (_onboarding == null || _onboarding.IsDisposed)
            return;
        _onboarding.SetCueEmphasize(hovering);
    }

    /// <summary>
    /// Marks onboarding completed once. A save failure is logged, and the flag stays set in memory.
    /// </summary>
    private void OnOnboardingFinished(object? sender, EventArgs e)
    {
        if (Config.Ui.OnboardingCompleted)
            return;
        Config.Ui.OnboardingCompleted = true;
        try
        {
            _configService.Save(Config);
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Saving OnboardingCompleted failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Unsubscribes every coach handler, clears the reference and restores state. It runs for both
    /// a normal finish and an early close.
    /// </summary>
    private void OnOnboardingClosed(object? sender, FormClosedEventArgs e)
    {
        _overlay.StartStopHoverChanged -= OnOverlayStartStopHoverForCoach;
        if (sender is OnboardingCoachForm coach)
        {
            coach.Finished -= OnOnboardingFinished;
            coach.FormClosed -= OnOnboardingClosed;
            coach.TryCueChanged -= OnOnboardingTryCueChanged;
            coach.CueHoverChanged -= OnOnboardingCueHoverChanged;
            coach.CueStartStopRequested -= OnOnboardingCueStartStopRequested;
        }

        _onboarding = null;
        RestoreCoachSessionState();
    }

    /// <summary>
    /// Preflight before recording or redo. It prepares translation and privacy constraints, refuses
    /// with a balloon when the local model is busy, enforces backend rules, and runs the model
    /// bootstrap UI when the selected model is missing. A failed bootstrap returns BootstrapFailed.
    /// </summary>
    private async Task<ProcessingPrerequisites> PrepareProcessingPrerequisitesAsync(ProfileHotkeyBinding profile)
    {
        AiFeature.EnsureTranslateReadyForProfile(Config, profile.Id);
        ContextPresetService.EnsureConstraints(Config);

        if (!CheckLocalTextModelReadyOrNotify(profile.Id))
            return ProcessingPrerequisites.LocalModelBusy;

        HardwareSuggestionService.EnforceBackendRules(Config);
        if (DependencyBootstrap.NeedsSelectedLocalModel(Config)
            && !await RunSelectedLocalModelBootstrapOnUiAsync().ConfigureAwait(false))
        {
            return ProcessingPrerequisites.BootstrapFailed;
        }

        return ProcessingPrerequisites.Ready;
    }

    /// <summary>
    /// Waits for readiness. On failure it runs the abort and shows a balloon. Otherwise it returns
    /// stillWanted, which is false when the request became stale while waiting; in that case no
    /// balloon is shown.
    /// </summary>
    private async Task<bool> WaitUntilProcessingReadyAsync(
        ProfileHotkeyBinding profile,
        Func<bool> stillWanted,
        Action abort)
    {
        var failure = await WaitForProcessingReadinessAsync(profile, stillWanted, CancellationToken.None)
            .ConfigureAwait(false);
        if (failure != null)
        {
            AbortWithBalloon(
                abort,
                failure == StartupTimeoutKey
                    ? Lang.T(failure)
                    : Lang.T("notify_error", Lang.T(failure)));
            return false;
        }

        return stillWanted();
    }

    /// <summary>
    /// Given to the session as preparation that runs during recording. Failures become an
    /// InvalidOperationException carrying the localized text, and cancellation propagates.
    /// </summary>
    private async Task PrepareWhileRecordingAsync(ProfileHotkeyBinding profile, CancellationToken ct)
    {
        var failure = await WaitForProcessingReadinessAsync(profile, () => !ct.IsCancellationRequested, ct)
            .ConfigureAwait(false);
        if (failure != null)
            throw new InvalidOperationException(Lang.T(failure));

        ct.ThrowIfCancellationRequested();
        LocalLlmWarmHost.OnRecordingStarted(Config, profile.Id);
    }

    /// <summary>
    /// Returns null when ready or no longer wanted, otherwise a language key. The startup wait
    /// applies only outside cloud-light mode while startup is incomplete, and Config is reloaded
    /// afterwards because the probe saved settings.
    /// </summary>
    private async Task<string?> WaitForProcessingReadinessAsync(
        ProfileHotkeyBinding profile,
        Func<bool> stillWanted,
        CancellationToken ct)
    {
        if (!CloudLightFeature.IsEnabled(Config) && !StartupReadiness.IsComplete)
        {
            if (!await StartupReadiness.WaitAsync(StartupReadinessTimeout, ct).ConfigureAwait(false))
                return StartupTimeoutKey;

            Config = _configService.Load(createIfMissing: true);
        }

        if (!stillWanted())
            return null;

        // Linked, so either caller cancellation or the 60-second limit stops the warm-up.
        using var warmupCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        warmupCts.CancelAfter(LocalLlmWarmupTimeout);
        try
        {
            await LocalLlmWarmHost.EnsureRecordingWarmupAsync(Config, profile.Id, warmupCts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (warmupCts.IsCancellationRequested && !ct.IsCancellationRequested)
        {
            AppLogger.Warn("Processing preflight: llama router warmup timeout (60 s).");
            return "notify_gemma_warmup_timeout";
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            AppLogger.Warn("Processing preflight: llama router warmup failed: " + ex.Message);
            return "notify_gemma_warmup_failed";
        }

        return null;
    }

    /// <summary>
    /// Runs the abort and shows the warning balloon in a single blocking UI call.
    /// </summary>
    private void AbortWithBalloon(Action abort, string message)
    {
        RunOnUiSync(() =>
        {
            abort();
            _tray.ShowBalloonTip(4000, AppBranding.Name, message, ToolTipIcon.Warning);
        });
    }

    /// <summary>
    /// Escape cancels whatever is active: recording, processing or an armed redo. In Idle it does
    /// nothing, and the hook is only enabled in these states.
    /// </summary>
    private void OnEscapePressed()
    {
        if (_sessions.State is AppState.Recording or AppState.Preparing)
            _sessions.CancelRecording();
        else if (_sessions.State == AppState.Processing)
            _sessions.CancelProcessing();
        else if (_sessions.State == AppState.RedoReady)
            _sessions.CancelRedoReady();
    }

    /// <summary>
    /// Dispatches hotkey action IDs; unknown IDs are ignored. Re-paste and quick-add run as
    /// fire-and-forget tasks.
    /// </summary>
    private void OnHotkeyTriggered(string actionId)
    {
        if (actionId == "utility:repaste_last")
        {
            _ = TryRepasteLastAsync();
            return;
        }

        if (actionId == "utility:redo_last")
        {
            HandleRedoHotkey();
            return;
        }

        if (actionId == "utility:show_result_panel")
        {
            RunOnUi(ShowDictationResultPanel);
            return;
        }

        if (actionId == "utility:add_to_dictionary")
        {
            _ = AddSelectionFromForegroundToDictionaryAsync();
            return;
        }

        if (actionId == "recording:toggle")
            HandleRecordingToggle();
    }

    /// <summary>
    /// Record toggle shared by the hotkey, the overlay button and the coach. From RedoReady it
    /// first cancels the redo, then the switch reads the new state and starts a recording.
    /// Preparing and Processing are cancelled; Recording stops and processes unless the second
    /// press counts as accidental.
    /// </summary>
    private void HandleRecordingToggle()
    {
        AppLogger.Info("Hotkey: recording:toggle");
        if (_sessions.State == AppState.RedoReady)
        {
            RunOnUiSync(() => _sessions.CancelRedoReady());
        }

        switch (_sessions.State)
        {
            case AppState.Preparing:
                _sessions.CancelRecording();
                break;
            case AppState.Processing:
                _sessions.CancelProcessing();
                break;
            case AppState.Recording:
                if (_sessions.IsSecondPressAccidental)
                    _sessions.CancelRecording();
                else
                    _sessions.StopAndProcess();
                break;
            default:
                var resolvedProfile = ResolveCurrentDictationProfile();
                if (resolvedProfile == null)
                    break;
                StartRecordingForProfile(resolvedProfile);
                break;
        }
    }

    /// <summary>
    /// The timestamp is taken at the press, before any awaited preflight, and passed on to the
    /// session.
    /// </summary>
    private void StartRecordingForProfile(ProfileHotkeyBinding profile)
    {
        var stamp = Stopwatch.GetTimestamp();
        _ = TryStartRecordingAsync(profile, stamp);
    }

    /// <summary>
    /// Applies only to profiles that use the local text model. Checks run in order: server swap,
    /// file prewarm not ready, overlay model switch busy. The first match shows its balloon and
    /// returns false.
    /// </summary>
    private bool CheckLocalTextModelReadyOrNotify(string profileId)
    {
        if (!LocalLlmWarmHost.ProfileUsesLocalTextGemma(Config, profileId))
            return true;

        string? busyKey = null;
        if (LocalLlmWarmHost.IsServerSwapInProgress)
            busyKey = "notify_model_switch_busy";
        else if (!LocalLlmWarmHost.IsModelFilePrewarmReady(Config))
            busyKey = "notify_boot_prewarm_busy";
        else if (_overlay.IsModelSwitchBusy)
            busyKey = "notify_model_switch_busy";

        if (busyKey == null)
            return true;

        RunOnUiSync(() =>
            _tray.ShowBalloonTip(4000, AppBranding.Name, Lang.T(busyKey), ToolTipIcon.Info));
        return false;
    }

    /// <summary>
    /// The preflight awaits run off the UI thread. The recording itself starts on the UI thread,
    /// with the preparation callback attached.
    /// </summary>
    private async Task TryStartRecordingAsync(ProfileHotkeyBinding profile, long hotkeyTimestamp)
    {
        var preflight = await PrepareProcessingPrerequisitesAsync(profile).ConfigureAwait(false);
        if (preflight != ProcessingPrerequisites.Ready)
            return;

        RunOnUiSync(() => _sessions.TryStartRecording(
            profile,
            hotkeyTimestamp,
            ct => PrepareWhileRecordingAsync(profile, ct)));
    }

    /// <summary>
    /// Records the last non-idle time for the update debounce, enables the Escape hook and
    /// refreshes the tray. Processing counts one toolbar-tip session. On the UI thread it stops the
    /// redo timer outside RedoReady, refreshes redo when idle, updates overlay and coach, and hides
    /// popups when busy.
    /// </summary>
    private void OnSessionStateChanged(AppState state, string context)
    {
        if (state != AppState.Idle)
            _lastNonIdleUtc = DateTime.UtcNow;

        GlobalKeyboardHook.Shared.SetEscapeEnabled(state is
            AppState.Recording or AppState.Preparing
            or AppState.Processing or AppState.RedoReady);
        RefreshTrayState();

        if (state == AppState.Processing)
            NoteOverlayToolbarTipSession();

        RunOnUi(() =>
        {
            if (state != AppState.RedoReady)
                StopRedoReadyTimer();
            if (state == AppState.Idle)
                OnIdleRefreshRedo();
            _overlay.ApplyState(state, context);
            if (_onboarding != null && !_onboarding.IsDisposed)
                _onboarding.NotifyState(state);

            HideTrayEducationIfBusy(state);
            HideTrialEngagementIfBusy(state);
            HideUpdateNoticeIfBusy(state);
        });
    }

    /// <summary>
    /// The counter stops at int.MaxValue instead of overflowing, and is saved through the debounce.
    /// </summary>
    private void NoteOverlayToolbarTipSession()
    {
        if (Config.Ui.OverlayToolbarTipSessions < int.MaxValue)
            Config.Ui.OverlayToolbarTipSessions++;
        ScheduleOverlayConfigSave();
    }

    private void OnProcessingStarted(double etaSeconds, bool isCloud)
    {
        RunOnUi(() => _overlay.SetProcessingEta(etaSeconds, isCloud));
    }

    /// <summary>
    /// Style picked on the overlay. A non-raw style is refused during coaching or when privacy
    /// restricts tones, and the toolbar is reset from Config. Otherwise the tone is applied, a user
    /// override is marked unless privacy is being applied, constraints are re-enforced, the redo
    /// timer is extended and the save is debounced.
    /// </summary>
    private void OnOverlayAiStyleChanged(string style)
    {
        RunOnUi(() =>
        {
            if (_coachLocksActive &&
                !string.Equals(ConfigNormalizer.NormalizeAiStyle(style), "raw", StringComparison.Ordinal))
            {
                _overlay.SyncAiToolbarFromConfig(Config, _sessions.ActiveProfileId);
                return;
            }

            if (ContextPresetService.RestrictsTonesToRaw(Config) &&
                !string.Equals(ConfigNormalizer.NormalizeAiStyle(style), "raw", StringComparison.Ordinal))
            {
                _overlay.SyncAiToolbarFromConfig(Config, _sessions.ActiveProfileId);
                return;
            }

            RefinePrompts.ApplyDictationTone(Config, style);
            if (!_applyingPrivacyMode)
                ContextPresetService.MarkUserOverride(Config);
            if (ContextPresetService.IsPrivacyActive(Config))
                ContextPresetService.EnsureConstraints(Config);
            NoteRedoReadyActivity();
            var activeAiMode = _sessions.ActiveProfileId ?? Config.Output.LastDictationMode;
            LocalLlmWarmHost.ApplyPolicy(Config, activeAiMode);
            _overlay.SyncAiToolbarFromConfig(Config, activeAiMode);
            _overlay.SyncPrivacyToolbarFromConfig(Config);
            if (_settingsForm != null && !_settingsForm.IsDisposed)
                _settingsForm.ReloadFromConfig(Config);
            ScheduleOverlayConfigSave();
        });
    }

    /// <summary>
    /// Mode picked on the overlay. Translation is refused with a balloon when privacy blocks the AI
    /// step. Otherwise the mode becomes the last dictation mode and is pushed to the session, warm
    /// policy and overlay.
    /// </summary>
    private void OnOverlayModeChanged(string profileId)
    {
        RunOnUi(() =>
        {
            var normalized = DictationProfile.Normalize(profileId);
            if (DictationProfile.IsTranslate(normalized) && PrivacyCloudGate.BlocksAiStep(Config))
            {
                _tray.ShowBalloonTip(
                    4000,
                    AppBranding.Name,
                    Lang.T("notify_privacy_translate_unavailable"),
                    ToolTipIcon.Info);
                return;
            }

            Config.Output.LastDictationMode = normalized;
            AiFeature.EnsureTranslateReadyForProfile(Config, normalized);
            if (ContextPresetService.IsPrivacyActive(Config))
                ContextPresetService.EnsureConstraints(Config);
            _sessions.TrySetActiveMode(normalized);
            NoteRedoReadyActivity();
            LocalLlmWarmHost.ApplyPolicy(Config, normalized);
            _overlay.SetActiveRecordingMode(normalized);
            _overlay.SyncPrivacyToolbarFromConfig(Config);
            ScheduleOverlayConfigSave();
        });
    }

    /// <summary>
    /// Stop followed by Start restarts the countdown. Three changes 100 ms apart give a single save
    /// 400 ms after the last one.
    /// </summary>
    private void ScheduleOverlayConfigSave()
    {
        _overlayConfigSaveTimer.Stop();
        _overlayConfigSaveTimer.Start();
    }

    /// <summary>
    /// Stops the timer, enforces constraints, saves and applies the warm policy; errors are logged.
    /// Callers flush early when a pending change must be on disk now.
    /// </summary>
    private void FlushOverlayConfigSave()
    {
        _overlayConfigSaveTimer.Stop();
        try
        {
            ContextPresetService.EnsureConstraints(Config);
            _configService.Save(Config);
            LocalLlmWarmHost.ApplyPolicy(Config, _sessions.ActiveProfileId);
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Overlay AI config save failed: " + ex.Message);
        }
    }

    private void OnAudioLevelChanged(float level)
    {
        _overlay.SetRecordingLevel(level);
    }

    /// <summary>
    /// During processing, a non-error message of the form "phase:x" sets the overlay detail to x.
    /// Every message is logged.
    /// </summary>
    private void OnSessionNotify(string msg, bool isError)
    {
        if (_sessions.State == AppState.Processing && !isError && msg.StartsWith("phase:", StringComparison.Ordinal))
        {
            var phaseKey = msg["phase:".Length..];
            RunOnUi(() => _overlay.SetProcessingDetail(phaseKey));
        }

        if (isError)
            AppLogger.Error(msg);
        else
            AppLogger.Info(msg);
    }

    private void OnSessionUserNotice(string message)
    {
        AppLogger.Info(message);
        RunOnUi(() => _tray.ShowBalloonTip(4000, AppBranding.Name, message, ToolTipIcon.Info));
    }

    /// <summary>
    /// The trial handler reports whether the checkpoint-zero card was just queued. If so, the tray
    /// tip uses its longer delay and the update notice waits for a later dictation.
    /// </summary>
    private void OnDictationSucceeded(double audioSeconds)
    {
        RunOnUi(() =>
        {
            if (_onboarding != null && !_onboarding.IsDisposed)
                _onboarding.NotifyDictationSucceeded();
            ShowDictationResultPanelIfEnabled();
            var checkpointZeroJustShown = OnTrialEngagementDictationSucceeded(audioSeconds);
            ScheduleTrayEducationAfterSuccess(checkpointZeroJustShown);
            ShowPendingUpdateNoticeAfterDictation(checkpointZeroJustShown);
        });
    }

    private void ShowSessionErrorDialog(string message)
    {
        AppLogger.Error(message);
        RunOnUi(() => TopmostMessageBox.Show(message, AppBranding.Name, MessageBoxButtons.OK, MessageBoxIcon.Warning));
    }

    /// <summary>
    /// Turns the bootstrap form's finish event into a Task. RunContinuationsAsynchronously keeps
    /// the awaiting code from running inside the event handler. The handler removes itself, and a
    /// failure while creating the form yields false.
    /// </summary>
    private Task<bool> RunSelectedLocalModelBootstrapOnUiAsync()
    {
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        RunOnUi(() =>
        {
            try
            {
                var form = new FirstRunBootstrapForm(Config, selectedModelOnly: true);
                EventHandler? onFinished = null;
                onFinished = (_, _) =>
                {
                    form.BootstrapFinished -= onFinished;
                    tcs.TrySetResult(form.Success);
                };
                form.BootstrapFinished += onFinished;
                form.StartBootstrap();
            }
            catch (Exception ex)
            {
                AppLogger.Warn("Local model bootstrap UI failed: " + ex.Message);
                tcs.TrySetResult(false);
            }
        });
        return tcs.Task;
    }

    /// <summary>
    /// Re-pastes the last result. It refuses with a balloon when busy or when nothing is stored,
    /// reloads Config, runs ReleaseHotkeyModifiers on the pool, then pastes. Failures are logged
    /// and reported.
    /// </summary>
    private async Task TryRepasteLastAsync()
    {
        if (_sessions.State != AppState.Idle)
        {
            RunOnUiSync(() =>
                _tray.ShowBalloonTip(
                    3500,
                    AppBranding.Name,
                    Lang.T("notify_repaste_busy"),
                    ToolTipIcon.Info));
            return;
        }

        if (!LastDictationResultStore.HasContent())
        {
            RunOnUiSync(() =>
                _tray.ShowBalloonTip(
                    3500,
                    AppBranding.Name,
                    Lang.T("notify_repaste_empty"),
                    ToolTipIcon.Warning));
            return;
        }

        try
        {
            Config = _configService.Load(createIfMissing: true);
            await Task.Run(ForegroundSelectionCapture.ReleaseHotkeyModifiers);
            await LastDictationActions.RepasteAsync(Config);
            AppLogger.Info("Last dictation re-pasted (hotkey)");
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Re-paste failed: " + ex.Message);
            RunOnUiSync(() => ShowError(Lang.T("error_repaste_failed")));
        }
    }

    /// <summary>
    /// In Idle the hotkey arms redo, in RedoReady it confirms redo, and in any other state it shows
    /// the busy balloon.
    /// </summary>
    private void HandleRedoHotkey()
    {
        AppLogger.Info("Hotkey: redo last recording");
        switch (_sessions.State)
        {
            case AppState.Idle:
                RunOnUi(() => EnterRedoReady());
                break;
            case AppState.RedoReady:
                _ = ConfirmRedoAsync();
                break;
            default:
                ShowRedoBalloon("notify_redo_busy", ToolTipIcon.Info);
                break;
        }
    }

    /// <summary>
    /// Arms redo when the session is idle and no coach is open. The availability result is applied
    /// to overlay and menu even when there is no recording, so stale availability clears. When
    /// arming succeeds, the 2-minute timer starts.
    /// </summary>
    private void EnterRedoReady()
    {
        if (_sessions.State == AppState.RedoReady)
            return;
        if ((_sessions.State != AppState.Idle ||
             (_onboarding != null && !_onboarding.IsDisposed)))
        {
            ShowRedoBalloon("notify_redo_busy", ToolTipIcon.Info);
            return;
        }

        var unavailableKey = RedoAvailability.Check(Config, out var recording);
        ApplyRedoAvailability(recording);
        if (recording == null)
        {
            ShowRedoBalloon(unavailableKey ?? "redo_unavailable_none", ToolTipIcon.Info);
            return;
        }

        if (_sessions.TryEnterRedoReady())
            RestartRedoReadyTimer();
    }

    /// <summary>
    /// The overlay's redo button is blocked while the coach is open.
    /// </summary>
    private void OnOverlayRedoRequested()
    {
        if (_onboarding != null && !_onboarding.IsDisposed)
        {
            ShowRedoBalloon("notify_redo_busy", ToolTipIcon.Info);
            return;
        }

        _ = ConfirmRedoAsync();
    }

    private void OnOverlayRedoCancelRequested()
    {
        _sessions.CancelRedoReady();
    }

    /// <summary>
    /// Closes the panel, then BeginInvoke posts EnterRedoReady as a later message so it runs after
    /// the close has been handled. Without a handle it runs directly.
    /// </summary>
    private void OnResultPanelRedoRequested()
    {
        if (_dictationResultPanel != null && !_dictationResultPanel.IsDisposed)
            _dictationResultPanel.Close();

        if (_uiHost.IsHandleCreated && !_uiHost.IsDisposed)
            _uiHost.BeginInvoke((Action)EnterRedoReady);
        else
            EnterRedoReady();
    }

    /// <summary>
    /// Starts a redo from Idle or from an armed RedoReady, one at a time through _redoStarting. The
    /// armed session number is captured, so aborts and staleness checks affect only that arming and
    /// never a newer one. Steps: flush pending saves, stop the timer, check the recording,
    /// preflight, wait for readiness, start.
    /// </summary>
    private async Task ConfirmRedoAsync()
    {
        if (Interlocked.Exchange(ref _redoStarting, 1) == 1)
            return;

        long? expectedRedoSession = null;
        try
        {
            var current = _sessions.State;
            if (current is not AppState.Idle and not AppState.RedoReady)
            {
                ShowRedoBalloon("notify_redo_busy", ToolTipIcon.Info);
                return;
            }

            // A start from Idle has no session number, so StillWantsRedo is always true and the
            // abort helpers do nothing.
            expectedRedoSession = current == AppState.RedoReady ? _sessions.RedoReadySession : null;

            void AbortRedo()
            {
                if (expectedRedoSession is { } session && _sessions.RedoReadySession == session)
                    _sessions.CancelRedoReady();
            }

            RunOnUiSync(() =>
            {
                // Writes toolbar changes made while redo was armed, before the redo reads Config.
                if (_overlayConfigSaveTimer.Enabled)
                    FlushOverlayConfigSave();
                StopRedoReadyTimer();
            });

            var unavailableKey = RedoAvailability.Check(Config, out var recording);
            if (recording == null)
            {
                RunOnUiSync(() =>
                {
                    AbortRedo();
                    ApplyRedoAvailability(null);
                    ShowRedoBalloon(unavailableKey ?? "redo_unavailable_none", ToolTipIcon.Info);
                });
                return;
            }

            var profile = ResolveCurrentDictationProfile();
            if (profile == null)
                return;

            var preflight = await PrepareProcessingPrerequisitesAsync(profile).ConfigureAwait(false);
            // A busy local model keeps redo armed and restarts its 2-minute timer; a bootstrap
            // failure disarms it instead.
            if (preflight == ProcessingPrerequisites.LocalModelBusy)
            {
                RunOnUiSync(RestartRedoReadyTimer);
                return;
            }

            if (preflight == ProcessingPrerequisites.BootstrapFailed)
            {
                RunOnUiSync(AbortRedo);
                return;
            }

            bool StillWantsRedo()
            {
                if (expectedRedoSession is not { } session)
                    return true;

                return _sessions.State == AppState.RedoReady && _sessions.RedoReadySession == session;
            }

            if (!await WaitUntilProcessingReadyAsync(profile, StillWantsRedo, AbortRedo).ConfigureAwait(false))
                return;

            // Warm-up is told a run is starting. If the session refuses the redo, the preload is
            // cancelled and local activity is marked done to undo that.
            LocalLlmWarmHost.OnRecordingStarted(Config, profile.Id);
            var redoStarted = RunOnUiSync(() => _sessions.TryStartRedo(
                profile,
                recording.WavPath,
                expectedRedoSession));
            if (!redoStarted)
            {
                LocalLlmWarmHost.CancelModelPreload();
                LocalLlmWarmHost.OnLocalAiActivityCompleted();
            }
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Redo failed to start: " + ex.Message);
            RunOnUiSync(AbortRedoForException);
        }
        finally
        {
            Interlocked.Exchange(ref _redoStarting, 0);
        }

        // Declared outside the try block because AbortRedo is scoped to it; the catch block needs
        // the same session check.
        void AbortRedoForException()
        {
            if (expectedRedoSession is { } session && _sessions.RedoReadySession == session)
                _sessions.CancelRedoReady();
        }
    }

    /// <summary>
    /// Uses the last dictation mode, then the profile "dictate_hu", then the first profile. It
    /// returns null only when no profiles exist, and callers then do nothing.
    /// </summary>
    private ProfileHotkeyBinding? ResolveCurrentDictationProfile()
    {
        var activeMode = DictationProfile.Normalize(Config.Output.LastDictationMode);
        return Config.Hotkeys.Profiles.FirstOrDefault(p => p.Id == activeMode)
               ?? Config.Hotkeys.Profiles.FirstOrDefault(p => p.Id == "dictate_hu")
               ?? Config.Hotkeys.Profiles.FirstOrDefault();
    }

    private void RefreshRedoAvailability()
    {
        ApplyRedoAvailability(RedoAvailability.TryGet(Config));
    }

    /// <summary>
    /// With no recording the duration passed is 0 and the menu item is disabled.
    /// </summary>
    private void ApplyRedoAvailability(LastRecordingInfo? info)
    {
        _overlay.SetRedoAvailability(info != null, info?.DurationSeconds ?? 0);
        _menuRedoLast.Enabled = info != null;
    }

    /// <summary>
    /// Deletes the last recording each time the session becomes idle if keeping it is turned off,
    /// then refreshes availability.
    /// </summary>
    private void OnIdleRefreshRedo()
    {
        if (!Config.Output.KeepLastRecording)
            LastRecordingStore.Delete();
        RefreshRedoAvailability();
    }

    private void OnRedoSucceeded()
    {
        RunOnUi(ShowDictationResultPanelIfEnabled);
    }

    private void ApplyKeepLastRecordingSetting()
    {
        if (_sessions.State == AppState.Idle)
            OnIdleRefreshRedo();
    }

    /// <summary>
    /// Created lazily. Each restart resets the 2-minute (120,000 ms) window. The tick cancels only
    /// if redo is still armed.
    /// </summary>
    private void RestartRedoReadyTimer()
    {
        if (_redoReadyTimer == null)
        {
            _redoReadyTimer = new System.Windows.Forms.Timer { Interval = (int)RedoReadyIdleTimeout.TotalMilliseconds };
            _redoReadyTimer.Tick += (_, _) =>
            {
                StopRedoReadyTimer();
                if (_sessions.State == AppState.RedoReady)
                {
                    AppLogger.Info("Redo ready timed out (2 min idle)");
                    _sessions.CancelRedoReady();
                }
            };
        }

        _redoReadyTimer.Stop();
        _redoReadyTimer.Start();
    }

    private void StopRedoReadyTimer()
    {
        _redoReadyTimer?.Stop();
    }

    private void NoteRedoReadyActivity()
    {
        if (_sessions.State == AppState.RedoReady)
            RestartRedoReadyTimer();
    }

    /// <summary>
    /// Starts once; later calls return early. Hourly ticks skip work while not idle. The checks
    /// also run once immediately.
    /// </summary>
    private void StartRedoExpiryScheduler()
    {
        if (_redoExpiryTimer != null)
            return;
        _redoExpiryTimer = new System.Windows.Forms.Timer { Interval = (int)RedoExpiryCheckInterval.TotalMilliseconds };
        _redoExpiryTimer.Tick += (_, _) =>
        {
            if (_sessions.State == AppState.Idle)
            {
                RefreshRedoAvailability();
                LastDictationResultStore.RemoveIfExpired();
            }
        };
        _redoExpiryTimer.Start();
        RefreshRedoAvailability();
        LastDictationResultStore.RemoveIfExpired();
    }

    private void ShowRedoBalloon(string langKey, ToolTipIcon icon)
    {
        RunOnUi(() =>
            _tray.ShowBalloonTip(3500, AppBranding.Name, Lang.T(langKey), icon));
    }

    /// <summary>
    /// Reloaded from disk, because the panel's auto-show toggle may have been saved elsewhere; a
    /// pending overlay save is written first, so the reload keeps it. A possibly incomplete result
    /// always opens the panel, even when auto-show is off.
    /// </summary>
    private void ShowDictationResultPanelIfEnabled()
    {
        if (_overlayConfigSaveTimer.Enabled)
            FlushOverlayConfigSave();
        Config = _configService.Load(createIfMissing: true);
        var possiblyIncomplete = LastDictationResultStore.TryLoad()?.PossiblyIncomplete ?? false;
        if (possiblyIncomplete)
            ShowTrayBalloon(Lang.T("notify_possibly_incomplete"));
        if (!Config.Output.ShowResultPanelAfterDictation && !possiblyIncomplete)
            return;
        ShowDictationResultPanel();
    }

    /// <summary>
    /// Logs an error when nothing is stored. An open panel is reloaded and raised. A new panel gets
    /// its handlers, which OnDictationResultPanelClosed removes.
    /// </summary>
    private void ShowDictationResultPanel()
    {
        if (!LastDictationResultStore.HasContent())
        {
            ShowError(Lang.T("error_no_transcript"));
            return;
        }

        Config = _configService.Load(createIfMissing: true);
        if (_dictationResultPanel != null && !_dictationResultPanel.IsDisposed)
        {
            _dictationResultPanel.ReloadFromConfig(Config);
            _dictationResultPanel.Focus();
            _dictationResultPanel.BringToFront();
            return;
        }

        _dictationResultPanel = new DictationResultPanel(Config);
        _dictationResultPanel.AutoShowChanged += OnResultPanelAutoShowChanged;
        _dictationResultPanel.BoundsPreferenceChanged += OnResultPanelBoundsPreferenceChanged;
        _dictationResultPanel.RedoRequested += OnResultPanelRedoRequested;
        _dictationResultPanel.FormClosed += OnDictationResultPanelClosed;
        _dictationResultPanel.Show(_uiHost);
    }

    /// <summary>
    /// Saves the panel's auto-show choice at once and refreshes an open settings form.
    /// </summary>
    private void OnResultPanelAutoShowChanged(bool showAfterDictation)
    {
        Config.Output.ShowResultPanelAfterDictation = showAfterDictation;
        _configService.Save(Config);
        AppLogger.Info($"Dictation result panel auto-show: {showAfterDictation}");
        if (_settingsForm != null && !_settingsForm.IsDisposed)
            _settingsForm.ReloadFromConfig(Config);
    }

    private void OnDictationResultPanelClosed(object? sender, FormClosedEventArgs e)
    {
        if (sender is DictationResultPanel panel)
        {
            panel.AutoShowChanged -= OnResultPanelAutoShowChanged;
            panel.BoundsPreferenceChanged -= OnResultPanelBoundsPreferenceChanged;
            panel.RedoRequested -= OnResultPanelRedoRequested;
            panel.FormClosed -= OnDictationResultPanelClosed;
        }

        _dictationResultPanel = null;
    }

    /// <summary>
    /// Writes the panel's new bounds into Config and saves immediately.
    /// </summary>
    private void OnResultPanelBoundsPreferenceChanged(System.Drawing.Rectangle bounds)
    {
        var remembered = Config.Ui.ResultPanelBounds;
        remembered.HasValue = true;
        remembered.Left = bounds.Left;
        remembered.Top = bounds.Top;
        remembered.Width = bounds.Width;
        remembered.Height = bounds.Height;
        _configService.Save(Config);
    }

    /// <summary>
    /// Reloads Config from disk before showing the form. An open form is reloaded, probed if needed
    /// and raised; a new form is created and shown.
    /// </summary>
    private void OpenSettings()
    {
        Config = _configService.Load(createIfMissing: true);
        if (_settingsForm != null && !_settingsForm.IsDisposed)
        {
            _settingsForm.ReloadFromConfig(Config);
            BeginHardwareProbeForSettings();
            ForceToForeground(_settingsForm);
            return;
        }

        _settingsForm = new SettingsForm(Config, _configService);
        _settingsForm.ConfigSaved += OnConfigSaved;
        _settingsForm.FormClosed += OnSettingsFormClosed;
        _settingsForm.Show();
        ForceToForeground(_settingsForm);
        BeginHardwareProbeForSettings();
    }

    /// <summary>
    /// Brings a form to the front. Setting TopMost to true and straight back lifts it above other
    /// windows once while keeping its own setting. Failures are only logged.
    /// </summary>
    private static void ForceToForeground(Form form)
    {
        try
        {
            if (form.WindowState == FormWindowState.Minimized)
                form.WindowState = FormWindowState.Normal;
            form.Show();
            form.Activate();
            form.BringToFront();
            var wasTopMost = form.TopMost;
            form.TopMost = true;
            form.TopMost = wasTopMost;
            form.Focus();
        }
        catch (Exception ex)
        {
            AppLogger.Warn("ForceToForeground failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Removes the form's handlers and clears the reference so the next OpenSettings builds a fresh
    /// form.
    /// </summary>
    private void OnSettingsFormClosed(object? sender, FormClosedEventArgs e)
    {
        if (sender is SettingsForm form)
        {
            form.ConfigSaved -= OnConfigSaved;
            form.FormClosed -= OnSettingsFormClosed;
        }

        _settingsForm = null;
    }

    private void OnConfigSaved(AppConfig config)
    {
        // The bar's place, presence and dictation mode are set on the bar, not in the form, whose
        // copy holds them as they were when it opened; the running values are kept, so a save
        // does not move the bar back or undo a mode picked meanwhile.
        var bar = Config.Ui.Overlay;
        config.Ui.Overlay.UseCustomPosition = bar.UseCustomPosition;
        config.Ui.Overlay.Left = bar.Left;
        config.Ui.Overlay.Top = bar.Top;
        config.Ui.Overlay.PresenceMode = bar.PresenceMode;
        config.Ui.Overlay.TaskbarCollapsed = bar.TaskbarCollapsed;
        // The dictation mode is kept from the running Config for the same reason as the overlay
        // values.
        config.Output.LastDictationMode = Config.Output.LastDictationMode;
        AiFeature.EnsureTranslateReadyForProfile(config, config.Output.LastDictationMode);
        // These comparisons read the old Config, so they must run before Config is replaced below.
        // Model IDs are compared without regard to case.
        var localModelChanged = !string.Equals(
            Config.Ai.LocalModel,
            config.Ai.LocalModel,
            StringComparison.OrdinalIgnoreCase);
        var localLlmActive = localModelChanged && LocalLlmWarmRules.IsLocalLlmEnabled(config);
        var presetFieldsChanged = ContextPresetService.HasPresetRelevantChanges(Config, config);
        // True when opt-in changes from not true (false or null) to true and the model is already
        // ready; this triggers a re-bench after the save.
        var localLlmJustEnabled = !(Config.Ai.LocalLlmOptIn == true) && config.Ai.LocalLlmOptIn == true
            && LocalLlmModelCatalog.IsModelReady(config);
        var hadPrivacy = ContextPresetService.IsPrivacyActive(Config);
        // Referral and review state are merged from the running Config before the swap.
        config.Referral.MergeFrom(Config.Referral);
        config.Review.MergeFrom(Config.Review);
        Config = config;
        // AI is always enabled after a settings save.
        config.Ai.Enabled = true;
        RefinePrompts.ApplyDictationTone(Config, Config.Ai.Style);
        if (!_applyingPrivacyMode && presetFieldsChanged)
            ContextPresetService.MarkUserOverride(Config);
        var privacyChanged = ContextPresetService.ReconcilePrivacyWithConfig(Config);
        if (localModelChanged)
            LocalLlmWarmHost.OnLocalModelChanged(config);
        MaybeStartSelectedLocalModelDownload(config);
        RuntimeProfileResolver.SyncAsrBackendFromRuntimeProfile(Config);
        HardwareSuggestionService.EnforceBackendRules(Config);
        ApplyLanguage(config.Ui.Language);
        _configService.Save(config);
        // With a changed model and local AI enabled, CompleteModelSwitchUxAsync handles the swap;
        // otherwise the warm policy is applied directly.
        if (localLlmActive)
        {
            _ = CompleteModelSwitchUxAsync();
        }
        else
        {
            LocalLlmWarmHost.ApplyPolicy(Config, _sessions.ActiveProfileId);
        }

        ReloadHotkeys();
        ApplyStartup(silent: false);
        RefreshTrayTexts();
        if (_settingsForm != null && !_settingsForm.IsDisposed)
            _settingsForm.ReloadFromConfig(Config);
        // The privacy toolbar is re-synced when preset fields changed, or privacy was on before or
        // changed now.
        if (presetFieldsChanged || hadPrivacy || privacyChanged)
            _overlay.SyncPrivacyToolbarFromConfig(Config);

        // During a recording the AI toolbar is re-synced so it matches the saved settings.
        if (_sessions.State == AppState.Recording)
            _overlay.SyncAiToolbarFromConfig(Config, _sessions.ActiveProfileId);

        _overlay.SetTaskbarModeEnabled(Config.Ui.Overlay.ShowInTaskbar);
        SetTaskbarProxyVisible(Config.Ui.Overlay.ShowInTaskbar);
        _overlay.ApplyScalePercent(Config.Ui.Overlay.ScalePercent);
        ApplyKeepLastRecordingSetting();

        if (localLlmJustEnabled)
            _ = RebenchLocalAiAfterDownloadAsync();

        AppLogger.Info(Lang.T("balloon_settings_saved"));
    }

    /// <summary>
    /// Runs after local AI is enabled with its model ready. A working GPU speech probe allows
    /// completing only the pending local-AI phase; otherwise a full probe runs. An incomplete bench
    /// stores nothing. The result leads to a ready balloon, a too-slow dialog, or the plain
    /// model-ready balloon. The probing state is always cleared.
    /// </summary>
    private async Task RebenchLocalAiAfterDownloadAsync()
    {
        if (!HardwareBenchState.CanRunGemmaBench(Config))
            return;

        RunOnUi(() =>
        {
            if (_settingsForm != null && !_settingsForm.IsDisposed)
                _settingsForm.SetHardwareProbing(true);
        });

        try
        {
            var bench = Config.Engine.Hardware.WhisperGpuProbeOk
                ? await HardwareBenchService.CompletePendingGemmaBenchAsync(Config).ConfigureAwait(false)
                : await HardwareProbeService.ProbeBenchAsync(Config).ConfigureAwait(false);
            if (!bench.IsComplete)
                return;
            HardwareProbeService.StoreBenchResult(Config, bench);
            RuntimeProfileResolver.SyncAsrBackendFromRuntimeProfile(Config);
            HardwareSuggestionService.EnsureCloudBackendIfLocalDisallowed(Config);
            _configService.Save(Config);
            LocalLlmWarmHost.ApplyPolicy(Config);
            RunOnUi(() =>
            {
                _overlay.SyncPrivacyToolbarFromConfig(Config);
                if (LocalLlmAvailability.CanUseLocalBackend(Config))
                    _tray.ShowBalloonTip(4000, AppBranding.Name, Lang.T("local_ai_download_ready"), ToolTipIcon.Info);
                else if (string.Equals(LocalLlmAvailability.LocalBackendDisableReasonKey(Config), "local_ai_disabled_too_slow", StringComparison.Ordinal))
                {
                    SafeShowDialog(() => DarkDialog.Show(
                        Lang.T("local_ai_too_slow_after_download"),
                        AppBranding.Name,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information));
                }
                else
                    _tray.ShowBalloonTip(4000, AppBranding.Name, Lang.T("notify_local_model_ready"), ToolTipIcon.Info);
                if (_settingsForm != null && !_settingsForm.IsDisposed)
                    _settingsForm.ReloadFromConfig(Config);
            });
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Post-download Gemma bench: " + ex.Message);
        }
        finally
        {
            RunOnUi(() =>
            {
                if (_settingsForm != null && !_settingsForm.IsDisposed)
                    _settingsForm.SetHardwareProbing(false);
            });
        }
    }

    /// <summary>
    /// A one-shot poll after 12 seconds, then a poll every minute. Both timers start now, so the
    /// first periodic poll comes 60 seconds after activation.
    /// </summary>
    private void StartSupportInboxScheduler()
    {
        var startup = new System.Windows.Forms.Timer { Interval = SupportInboxStartupDelayMs };
        startup.Tick += (_, _) =>
        {
            startup.Stop();
            startup.Dispose();
            _ = PollSupportInboxAsync();
        };
        startup.Start();

        _supportInboxTimer = new System.Windows.Forms.Timer
        {
            Interval = (int)Math.Min(SupportInboxInterval.TotalMilliseconds, int.MaxValue),
        };
        _supportInboxTimer.Tick += (_, _) => _ = PollSupportInboxAsync();
        _supportInboxTimer.Start();
    }

    /// <summary>
    /// Fetches replies off the UI thread and shows those not yet acknowledged. When items are
    /// handed to the UI, the flag stays set until they have all been shown, so no poll overlaps the
    /// dialogs. The finally block releases the flag only if that handoff did not happen.
    /// </summary>
    private async Task PollSupportInboxAsync()
    {
        if (Interlocked.CompareExchange(ref _supportInboxInProgress, 1, 0) != 0)
            return;

        var releasedByUi = false;
        try
        {
            var config = Config;
            var (fetchOk, entries) = await Task.Run(() =>
                SupportInboxClient.TryFetch(config, null, out var parsed)
                    ? (true, parsed)
                    : (false, (IReadOnlyList<SupportInboxEntry>)Array.Empty<SupportInboxEntry>())).ConfigureAwait(false);

            if (!fetchOk || entries.Count == 0)
                return;

            var acknowledged = SupportInboxState.LoadAcknowledged();
            var pendingEntries = entries.Where(e => !acknowledged.Contains(e.Id)).ToList();
            if (pendingEntries.Count == 0)
                return;

            AppLogger.Info($"Support inbox: {pendingEntries.Count} new item(s) to show.");
            RunOnUi(() =>
            {
                try
                {
                    ShowSupportInboxItems(pendingEntries);
                }
                finally
                {
                    Interlocked.Exchange(ref _supportInboxInProgress, 0);
                }
            });
            releasedByUi = true;
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Support inbox poll failed: " + ex.Message);
        }
        finally
        {
            if (!releasedByUi)
                Interlocked.Exchange(ref _supportInboxInProgress, 0);
        }
    }

    /// <summary>
    /// Shows each item in its own dialog. Only an OK result acknowledges it; any other result
    /// leaves the item to be shown again on a later poll.
    /// </summary>
    private void ShowSupportInboxItems(IReadOnlyList<SupportInboxEntry> items)
    {
        foreach (var item in items)
        {
            if (!_supportInboxShowing.Add(item.Id))
                continue;

            try
            {
                var title = Lang.T("support_inbox_reply_title");
                var result = DarkDialog.Show(item.Body, title, MessageBoxButtons.OK, MessageBoxIcon.Information);
                if (result == DialogResult.OK)
                    SupportInboxState.MarkAcknowledged(item.Id);
            }
            catch (Exception ex)
            {
                AppLogger.Warn("Support inbox popup failed: " + ex.Message);
            }
            finally
            {
                _supportInboxShowing.Remove(item.Id);
            }
        }
    }

    /// <summary>
    /// Creates the taskbar proxy once when visible is true, and closes, disposes and clears it
    /// otherwise.
    /// </summary>
    private void SetTaskbarProxyVisible(bool visible)
    {
        if (visible)
        {
            if (_taskbarPresence != null && !_taskbarPresence.IsDisposed)
                return;
            _taskbarPresence = new TaskbarPresenceForm();
            _taskbarPresence.LeftClickRequested += OnTaskbarLeftClick;
            _taskbarPresence.Show();
        }
        else
        {
            if (_taskbarPresence == null)
                return;
            _taskbarPresence.LeftClickRequested -= OnTaskbarLeftClick;
            _taskbarPresence.Close();
            _taskbarPresence.Dispose();
            _taskbarPresence = null;
        }
    }

    private void OnTaskbarLeftClick()
    {
        RunOnUi(() => _overlay.ToggleCollapseFromTaskbar());
    }

    /// <summary>
    /// Collapsing or expanding is saved immediately.
    /// </summary>
    private void OnOverlayCollapsedChanged(bool collapsed)
    {
        RunOnUi(() =>
        {
            Config.Ui.Overlay.TaskbarCollapsed = collapsed;
            SaveOverlayConfig();
        });
    }

    /// <summary>
    /// Removing and re-adding the handler keeps exactly one attached. The delay is longer after a
    /// checkpoint-zero card, and restarting replaces any pending schedule.
    /// </summary>
    private void ScheduleTrayEducationAfterSuccess(bool checkpointZeroJustShown = false)
    {
        _trayEduTimer ??= new System.Windows.Forms.Timer();
        _trayEduTimer.Tick -= OnTrayEducationTimer;
        _trayEduTimer.Tick += OnTrayEducationTimer;
        _trayEduTimer.Interval = checkpointZeroJustShown
            ? (int)TrialEngagementPolicy.CheckpointZeroToFirstTrayTipDelay.TotalMilliseconds
            : (int)TrayEducationPolicy.ShowDelayAfterSuccess.TotalMilliseconds;
        _trayEduTimer.Stop();
        _trayEduTimer.Start();
    }

    private void CancelScheduledTrayEducation()
    {
        _trayEduTimer?.Stop();
    }

    private void OnTrayEducationTimer(object? sender, EventArgs e)
    {
        _trayEduTimer?.Stop();
        TryShowTrayEducationTip();
    }

    /// <summary>
    /// When not idle, a scheduled tip is cancelled and a shown tip is dismissed without
    /// acknowledgement.
    /// </summary>
    private void HideTrayEducationIfBusy(AppState state)
    {
        if (state != AppState.Idle)
        {
            CancelScheduledTrayEducation();
            if (_trayEduForm != null && !_trayEduForm.IsDisposed)
                _trayEduForm.DismissWithoutAck();
        }
    }

    /// <summary>
    /// Shows at most one tray tip, and only when idle with no other popup open and onboarding
    /// completed. The policy decides whether a tip may appear now and which tip is next.
    /// </summary>
    private void TryShowTrayEducationTip()
    {
        if (_trayEduForm != null && !_trayEduForm.IsDisposed)
            return;
        if (_updateNoticeForm != null && !_updateNoticeForm.IsDisposed)
            return;
        if (!Config.Ui.OnboardingCompleted)
            return;
        if (_onboarding != null && !_onboarding.IsDisposed)
            return;
        if (_usageTipsForm != null && !_usageTipsForm.IsDisposed)
            return;
        if (_sessions.State != AppState.Idle)
            return;

        var trayEducation = Config.Ui.TrayEducation;
        var nowUtc = DateTimeOffset.UtcNow;
        var timeZone = TimeZoneInfo.Local;
        if (!TrayEducationPolicy.CanPresent(trayEducation, nowUtc, timeZone))
            return;

        if (!TrayEducationPolicy.TryPeek(trayEducation, out var tipId))
            return;

        var entry = TrayEducationCatalog.Find(tipId);
        if (entry == null)
            return;

        // Marked as presented and saved before the form opens, so the presentation counts even if
        // the tip is never answered.
        TrayEducationPolicy.MarkPresented(trayEducation, nowUtc, timeZone);
        PersistTrayEducation();

        var form = new TrayEducationTipForm(entry);
        _trayEduForm = form;
        form.Accepted += OnTrayEducationAccepted;
        form.Deferred += OnTrayEducationDeferred;
        form.DisabledSeries += OnTrayEducationDisabled;
        form.FormClosed += OnTrayEducationFormClosed;
        form.Show();
        AppLogger.Info($"Tray education tip shown: {tipId}");
    }

    private void OnTrayEducationAccepted()
    {
        TrayEducationPolicy.AcknowledgeFront(Config.Ui.TrayEducation, DateTimeOffset.UtcNow);
        PersistTrayEducation();
    }

    private void OnTrayEducationDeferred()
    {
        TrayEducationPolicy.DeferFront(Config.Ui.TrayEducation);
        PersistTrayEducation();
    }

    private void OnTrayEducationDisabled()
    {
        TrayEducationPolicy.Disable(Config.Ui.TrayEducation);
        PersistTrayEducation();
    }

    private void OnTrayEducationFormClosed(object? sender, FormClosedEventArgs e)
    {
        if (sender is TrayEducationTipForm form)
        {
            form.Accepted -= OnTrayEducationAccepted;
            form.Deferred -= OnTrayEducationDeferred;
            form.DisabledSeries -= OnTrayEducationDisabled;
            form.FormClosed -= OnTrayEducationFormClosed;
        }

        // ReferenceEquals keeps a closing older form from clearing a newer one.
        if (ReferenceEquals(_trayEduForm, sender))
            _trayEduForm = null;
    }

    /// <summary>
    /// The flag skips a nested save while one is running; failures are only logged.
    /// </summary>
    private void PersistTrayEducation()
    {
        if (_trayEduSaving)
            return;
        _trayEduSaving = true;
        try
        {
            _configService.Save(Config);
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Saving tray education state failed: " + ex.Message);
        }
        finally
        {
            _trayEduSaving = false;
        }
    }

    /// <summary>
    /// Five-second balloon; any exception is ignored.
    /// </summary>
    private void ShowTrayBalloon(string text)
    {
        try
        {
            _tray.BalloonTipTitle = AppBranding.Name;
            _tray.BalloonTipText = text;
            _tray.ShowBalloonTip(5000);
        }
        catch
        {
        }
    }

    private void OnLanguageChanged()
    {
        RefreshTrayTexts();
        RefreshTrayState();
    }

    private void RefreshTrayTexts()
    {
        _menuReferral.Text = Lang.T("tray_referral");
        _menuUsageTips.Text = Lang.T("tray_usage_tips");
        _menuPractice.Text = Lang.T("tray_practice");
        _menuOverlayFixed.Text = Lang.T("tray_overlay_fixed");
        _menuSettings.Text = Lang.T("tray_settings");
        _menuDictionary.Text = Lang.T("tray_dictionary");
        _menuTranscript.Text = Lang.T("tray_last_transcript");
        _menuRedoLast.Text = Lang.T("tray_redo_last");
        _menuCheckUpdates.Text = Lang.T("tray_check_updates");
        _menuExit.Text = Lang.T("tray_exit");
    }

    /// <summary>
    /// Entry point for outside callers; the work is posted to the UI thread.
    /// </summary>
    internal void SetPrivacyMode(bool enabled)
    {
        RunOnUi(() => SetPrivacyModeCore(enabled));
    }

    /// <summary>
    /// If the preset service refuses the change, a balloon shows the reason (with a hardware key as
    /// fallback) and the toolbar is reset. On success the last mode is reapplied to session, warm
    /// policy and overlay, and Config is saved. The flag is cleared in finally.
    /// </summary>
    private void SetPrivacyModeCore(bool enabled)
    {
        _applyingPrivacyMode = true;
        try
        {
            if (!ContextPresetService.TrySetPrivacyMode(Config, enabled, restoreOnExit: true))
            {
                var reasonKey = LocalLlmAvailability.PrivacyBlockReasonKey(Config)
                                ?? "privacy_unavailable_hardware";
                ShowTrayBalloon(Lang.T(reasonKey));
                _overlay.SyncPrivacyToolbarFromConfig(Config);
                return;
            }

            _sessions.TrySetActiveMode(Config.Output.LastDictationMode);
            LocalLlmWarmHost.ApplyPolicy(Config, Config.Output.LastDictationMode);
            _overlay.SetActiveRecordingMode(Config.Output.LastDictationMode);
            _overlay.SyncAiToolbarFromConfig(Config, Config.Output.LastDictationMode);
            _overlay.SyncPrivacyToolbarFromConfig(Config);
            if (_settingsForm != null && !_settingsForm.IsDisposed)
                _settingsForm.ReloadFromConfig(Config);
            _configService.Save(Config);
            AppLogger.Info(enabled ? "Privacy mode on" : "Privacy mode off");
        }
        finally
        {
            _applyingPrivacyMode = false;
        }
    }

    /// <summary>
    /// While the coach is open the toggle is reset from Config instead of applied.
    /// </summary>
    private void OnOverlayPrivacyToggled(bool enabled)
    {
        if (_onboarding != null && !_onboarding.IsDisposed)
        {
            _overlay.SyncPrivacyToolbarFromConfig(Config);
            return;
        }

        SetPrivacyMode(enabled);
        NoteRedoReadyActivity();
    }

    /// <summary>
    /// Overlay drag callback: stores a custom position and saves at once.
    /// </summary>
    private void PersistOverlayPosition(int left, int top)
    {
        Config.Ui.Overlay.UseCustomPosition = true;
        Config.Ui.Overlay.Left = left;
        Config.Ui.Overlay.Top = top;
        SaveOverlayConfig();
    }

    /// <summary>
    /// Applies taskbar mode, collapsed state, presence and the taskbar proxy from Config on the UI
    /// thread.
    /// </summary>
    private void ApplyOverlayPresenceFromConfig()
    {
        RunOnUi(() =>
        {
            _overlay.SetTaskbarModeEnabled(Config.Ui.Overlay.ShowInTaskbar);
            _overlay.SetInitialCollapsed(Config.Ui.Overlay.TaskbarCollapsed);
            _overlay.ApplyPresenceMode(Config.Ui.Overlay.PresenceMode);
            SetTaskbarProxyVisible(Config.Ui.Overlay.ShowInTaskbar);
            RefreshOverlayMenuState();
        });
    }

    /// <summary>
    /// Refused while coach locks are active and auto is requested. Leaving fixed presence shows a
    /// balloon.
    /// </summary>
    internal void SetOverlayPresenceMode(bool fixedPresence)
    {
        RunOnUi(() =>
        {
            if (_coachLocksActive && !fixedPresence)
                return;

            var wasFixed = _overlay.IsFixedPresence;
            Config.Ui.Overlay.PresenceMode = fixedPresence
                ? "fixed"
                : "auto";
            _overlay.ApplyPresenceMode(Config.Ui.Overlay.PresenceMode);
            RefreshOverlayMenuState();
            SaveOverlayConfig();
            AppLogger.Info($"Overlay presence mode: {Config.Ui.Overlay.PresenceMode}");
            if (wasFixed && !fixedPresence)
                ShowTrayBalloon(Lang.T("balloon_overlay_auto"));
        });
    }

    /// <summary>
    /// The early check also keeps a refused toggle from extending the redo timer.
    /// </summary>
    private void OnOverlayPresenceModeToggled(bool fixedPresence)
    {
        if (_coachLocksActive && !fixedPresence)
            return;
        SetOverlayPresenceMode(fixedPresence);
        NoteRedoReadyActivity();
    }

    /// <summary>
    /// While redo is armed, the overlay's start button confirms the redo instead of starting a
    /// recording.
    /// </summary>
    private void OnOverlayStartStopRequested()
    {
        if (_sessions.State == AppState.RedoReady)
        {
            _ = ConfirmRedoAsync();
            return;
        }

        HandleRecordingToggle();
    }

    private void RefreshOverlayMenuState()
    {
        _menuOverlayFixed.Checked = _overlay.IsFixedPresence;
    }

    private void SaveOverlayConfig()
    {
        try
        {
            _configService.Save(Config);
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Overlay config save failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Only one referral window exists; a second request raises it.
    /// </summary>
    private void OpenReferral()
    {
        if (_referralForm != null && !_referralForm.IsDisposed)
        {
            ForceToForeground(_referralForm);
            return;
        }

        var form = new ReferralForm(Config, _configService);
        _referralForm = form;
        form.FormClosed += (_, _) => _referralForm = null;
        form.Show();
    }

    /// <summary>
    /// Asks on the thread pool, then writes and saves Config on the UI thread, as every other
    /// change does. The qualified flag is always saved; the reward balloon and dialog appear once,
    /// guarded by RewardCelebrated.
    /// </summary>
    private void MaybeCheckReferralReward()
    {
        _ = Task.Run(() =>
        {
            // Runs on the thread pool; Config is only read here.
            if (!EntitlementClient.TryGetReferralMe(Config, out var me) || me == null)
                return;

            RunOnUi(() =>
            {
                Config.Referral.LastSeenQualified = me.Qualified;
                if (me.RewardGranted && !Config.Referral.RewardCelebrated)
                {
                    Config.Referral.RewardCelebrated = true;
                    try
                    {
                        _configService.Save(Config);
                    }
                    catch { }

                    // Posted as a separate message, so the dialog opens after the save handler has
                    // returned.
                    RunOnUi(() =>
                    {
                        ShowTrayBalloon(Lang.T("referral_granted"));
                        DarkDialog.Show(
                            Lang.T("referral_granted"),
                            Lang.T("referral_celebrate_title"),
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Information);
                    });
                }
                else
                {
                    try
                    {
                        _configService.Save(Config);
                    }
                    catch { }
                }
            });
        });
    }

    /// <summary>
    /// Opens tips modally after dismissing any tray tip. The form is disposed once ShowDialog
    /// returns.
    /// </summary>
    private void OpenUsageTips()
    {
        if (_usageTipsForm != null && !_usageTipsForm.IsDisposed)
        {
            ForceToForeground(_usageTipsForm);
            return;
        }

        if (_trayEduForm != null && !_trayEduForm.IsDisposed)
            _trayEduForm.DismissWithoutAck();

        var form = new TrayEducationTipsForm();
        _usageTipsForm = form;
        form.FormClosed += OnUsageTipsFormClosed;
        form.Shown += (_, _) =>
        {
            try
            {
                form.Activate();
                form.BringToFront();
                var topMost = form.TopMost;
                form.TopMost = true;
                form.TopMost = topMost;
            }
            catch (Exception ex)
            {
                AppLogger.Warn("Usage tips foreground failed: " + ex.Message);
            }
        };

        try
        {
            form.ShowDialog();
        }
        finally
        {
            form.Dispose();
        }
    }

    private void OnUsageTipsFormClosed(object? sender, FormClosedEventArgs e)
    {
        if (sender is TrayEducationTipsForm form)
            form.FormClosed -= OnUsageTipsFormClosed;

        if (ReferenceEquals(_usageTipsForm, sender))
            _usageTipsForm = null;
    }

    /// <summary>
    /// Opens the personal dictionary modally and raises it once shown; disposal comes from using.
    /// </summary>
    private void OpenPersonalDictionary()
    {
        using var form = new PersonalDictionaryForm();
        form.Shown += (_, _) =>
        {
            try
            {
                form.Activate();
                form.BringToFront();
                var wasTopMost = form.TopMost;
                form.TopMost = true;
                form.TopMost = wasTopMost;
            }
            catch (Exception ex)
            {
                AppLogger.Warn("Dictionary foreground failed: " + ex.Message);
            }
        };
        form.ShowDialog();
    }

    /// <summary>
    /// Tooltip priority: model switch first, then model prewarm, then the session state. A
    /// recording shows the profile name, or "…" when no profile is active.
    /// </summary>
    private void RefreshTrayState()
    {
        RefreshOverlayMenuState();
        if (_overlay.IsModelSwitchBusy)
        {
            _tray.Text = Lang.T("tray_model_switching");
            return;
        }

        if (LocalLlmWarmRules.IsLocalLlmEnabled(Config)
            && !LocalLlmWarmHost.IsModelFilePrewarmReady(Config))
        {
            _tray.Text = Lang.T(LocalLlmWarmHost.IsModelFilePrewarmInProgress
                ? "tray_model_preparing"
                : "tray_preparing");
            return;
        }

        var modeId = _sessions.ActiveProfileId;
        _tray.Text = _sessions.State switch
        {
            AppState.Preparing => Lang.T("tray_preparing"),
            AppState.Recording => string.IsNullOrEmpty(modeId)
                ? Lang.T("tray_recording", "…")
                : Lang.T("tray_recording", Lang.ProfileName(modeId)),
            AppState.Processing => Lang.T("tray_processing"),
            _ => Lang.T("tray_ready"),
        };
    }

    /// <summary>
    /// A queued card. CheckpointIndex is used only for Progress cards.
    /// </summary>
    private readonly record struct PendingTrialCard(TrialCardKind Kind, int CheckpointIndex);

    private enum TrialCardKind
    {
        CheckpointZero,
        Progress,
        Reward,
        Grace,
    }

    /// <summary>
    /// Applies only to the trial plan while no extension reason is set. The first success queues
    /// checkpoint zero (null means none shown yet). Later, accumulated audio may reach a new
    /// checkpoint: index 6 requests an extension, any other index queues a progress card. Grace
    /// eligibility may also request an extension. State is saved, and the result says whether
    /// checkpoint zero was queued.
    /// </summary>
    private bool OnTrialEngagementDictationSucceeded(double audioSeconds)
    {
        var license = UserLicenseStore.LoadProfile();
        if (!string.Equals(license.Plan, "trial", StringComparison.OrdinalIgnoreCase))
            return false;
        if (!string.IsNullOrEmpty(license.TrialExtendReason))
            return false;

        var engagement = Config.Ui.TrialEngagement;
        var checkpointZeroJustShown = false;
        if (engagement.HighestCheckpointShown == null)
        {
            engagement.HighestCheckpointShown = 0;
            EnqueueTrialCard(new PendingTrialCard { Kind = TrialCardKind.CheckpointZero });
            checkpointZeroJustShown = true;
        }
        else if (TrialEngagementPolicy.TryAccumulateAndAdvance(engagement, audioSeconds) is { } index)
        {
            if (index == 6)
                RequestTrialExtendInBackground("usage_reward");
            else
                EnqueueTrialCard(new PendingTrialCard { Kind = TrialCardKind.Progress, CheckpointIndex = index });
        }

        if (TrialEngagementPolicy.IsGraceEligible(engagement, license.ExpiresAtUtc, DateTimeOffset.UtcNow))
            RequestTrialExtendInBackground("pre_expiry_grace");

        PersistTrialEngagement();
        return checkpointZeroJustShown;
    }

    /// <summary>
    /// One request at a time. The network call runs on the pool and the result returns to the UI
    /// thread: success records the reason and queues a reward or grace card, failure is logged. A
    /// second reason asked for during the call is dropped.
    /// </summary>
    private void RequestTrialExtendInBackground(string reason)
    {
        if (_trialEngagementExtendInFlight)
            return;
        _trialEngagementExtendInFlight = true;

        _ = Task.Run(() =>
        {
            var ok = EntitlementClient.TryExtendTrial(Config, reason, out var errorKey);

            RunOnUi(() =>
            {
                _trialEngagementExtendInFlight = false;
                if (!ok)
                {
                    AppLogger.Warn($"Trial extend ({reason}) failed: {errorKey}");
                    return;
                }

                Config.Ui.TrialEngagement.ExtendReason = reason;
                EnqueueTrialCard(new PendingTrialCard
                {
                    Kind = reason == "usage_reward" ? TrialCardKind.Reward : TrialCardKind.Grace,
                });
                PersistTrialEngagement();
            });
        });
    }

    private void EnqueueTrialCard(PendingTrialCard card)
    {
        _trialEngagementQueue.Enqueue(card);
        SchedulePumpTrialEngagementQueue();
    }

    /// <summary>
    /// The delay comes from the policy but is never shorter than the tray-tip delay. The interval
    /// is at least 1 ms because Forms timers reject zero.
    /// </summary>
    private void SchedulePumpTrialEngagementQueue()
    {
        _trialEngagementTimer ??= new System.Windows.Forms.Timer();
        _trialEngagementTimer.Tick -= OnTrialEngagementTimer;
        _trialEngagementTimer.Tick += OnTrialEngagementTimer;
        var delay = TrialEngagementPolicy.GetShowDelay(Config.Ui.TrialEngagement, DateTimeOffset.UtcNow);
        if (delay < TrayEducationPolicy.ShowDelayAfterSuccess)
            delay = TrayEducationPolicy.ShowDelayAfterSuccess;
        _trialEngagementTimer.Interval = (int)Math.Max(1, delay.TotalMilliseconds);
        _trialEngagementTimer.Stop();
        _trialEngagementTimer.Start();
    }

    private void OnTrialEngagementTimer(object? sender, EventArgs e)
    {
        _trialEngagementTimer?.Stop();
        TryShowNextTrialCard();
    }

    private void HideTrialEngagementIfBusy(AppState state)
    {
        if (state != AppState.Idle)
        {
            _trialEngagementTimer?.Stop();
            if (_trialEngagementForm != null && !_trialEngagementForm.IsDisposed)
                _trialEngagementForm.DismissWithoutAck();
        }
    }

    /// <summary>
    /// Shows the next card when idle and no other popup is open. If the policy still asks for a
    /// delay, the card stays queued and the pump is rescheduled. Otherwise it is dequeued, marked
    /// shown, saved and displayed, and the pump is rescheduled if more remain.
    /// </summary>
    private void TryShowNextTrialCard()
    {
        if (_trialEngagementForm != null && !_trialEngagementForm.IsDisposed)
            return;
        if (_updateNoticeForm != null && !_updateNoticeForm.IsDisposed)
            return;
        if (_trialEngagementQueue.Count == 0)
            return;
        if (!Config.Ui.OnboardingCompleted)
            return;
        if (_onboarding != null && !_onboarding.IsDisposed)
            return;
        if (_usageTipsForm != null && !_usageTipsForm.IsDisposed)
            return;
        if (_sessions.State != AppState.Idle)
            return;

        var engagement = Config.Ui.TrialEngagement;
        var nowUtc = DateTimeOffset.UtcNow;
        if (TrialEngagementPolicy.GetShowDelay(engagement, nowUtc) > TimeSpan.Zero)
        {
            SchedulePumpTrialEngagementQueue();
            return;
        }

        var card = _trialEngagementQueue.Dequeue();
        var (bodyKey, ratio) = ResolveTrialCardContent(card);

        TrialEngagementPolicy.MarkShown(engagement, nowUtc);
        PersistTrialEngagement();

        var form = new TrialEngagementCardForm(bodyKey, ratio);
        _trialEngagementForm = form;
        form.FormClosed += OnTrialEngagementFormClosed;
        form.Show();
        AppLogger.Info($"Trial engagement card shown: {card.Kind}/{card.CheckpointIndex}");

        if (_trialEngagementQueue.Count > 0)
            SchedulePumpTrialEngagementQueue();
    }

    /// <summary>
    /// Reward cards show a full bar (1.0); checkpoint-zero and grace cards show none.
    /// </summary>
    private static (string bodyKey, double? ratio) ResolveTrialCardContent(PendingTrialCard card)
    {
        return card.Kind switch
        {
            TrialCardKind.CheckpointZero => ("trial_engage_checkpoint0", null),
            TrialCardKind.Reward => ("trial_engage_reward", 1.0),
            TrialCardKind.Grace => ("trial_engage_grace", null),
            _ => (ProgressBodyKey(card.CheckpointIndex), ProgressRatio(card.CheckpointIndex)),
        };
    }

    /// <summary>
    /// Indexes 1 to 4 have their own keys; any other index, 5 included, uses the last key.
    /// </summary>
    private static string ProgressBodyKey(int checkpointIndex) => checkpointIndex switch
    {
        1 => "trial_engage_progress_5",
        2 => "trial_engage_progress_10",
        3 => "trial_engage_progress_15",
        4 => "trial_engage_progress_20",
        _ => "trial_engage_progress_25",
    };

    /// <summary>
    /// The ratio grows linearly with the index: index 0 gives 0, and doubling the index doubles the
    /// ratio.
    /// </summary>
    private static double ProgressRatio(int checkpointIndex)
    {
        return checkpointIndex * TrialEngagementPolicy.CheckpointWidth.TotalSeconds
               / TrialEngagementPolicy.Threshold.TotalSeconds;
    }

    /// <summary>
    /// Clears the reference only for the current card, then resumes the queue if cards remain.
    /// </summary>
    private void OnTrialEngagementFormClosed(object? sender, FormClosedEventArgs e)
    {
        if (sender is TrialEngagementCardForm form)
            form.FormClosed -= OnTrialEngagementFormClosed;

        if (ReferenceEquals(_trialEngagementForm, sender))
            _trialEngagementForm = null;

        if (_trialEngagementQueue.Count > 0)
            SchedulePumpTrialEngagementQueue();
    }

    private void PersistTrialEngagement()
    {
        if (_trialEngagementSaving)
            return;
        _trialEngagementSaving = true;
        try
        {
            _configService.Save(Config);
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Saving trial engagement state failed: " + ex.Message);
        }
        finally
        {
            _trialEngagementSaving = false;
        }
    }

    /// <summary>
    /// Posts to the UI thread, or runs inline when already on it.
    /// </summary>
    public void RunOnUi(Action action)
    {
        PostToUi(action);
    }

    internal void InvokeOnUiSync(Action action)
    {
        RunOnUiSync(action);
    }

    /// <summary>
    /// Blocks until the overlay has started the hand-off; onComplete is passed through to the
    /// overlay.
    /// </summary>
    internal void ShowMaxDurationHandoffOnOverlay(Action onComplete)
    {
        RunOnUiSync(() => _overlay.ShowMaxDurationHandoff(onComplete));
    }

    /// <summary>
    /// Blocks the caller until the function has run on the UI thread. It returns default once the
    /// host is disposed, so false for bool. The handle is created first because Invoke needs one.
    /// </summary>
    private T RunOnUiSync<T>(Func<T> func)
    {
        if (_uiHost.IsDisposed)
            return default!;
        EnsureUiHandles();
        if (_uiHost.InvokeRequired)
            return (T)_uiHost.Invoke(func);
        return func();
    }

    private void RunOnUiSync(Action action)
    {
        RunOnUiSync(() =>
        {
            action();
            return true;
        });
    }

    /// <summary>
    /// Without a handle, the action waits for HandleCreated, whose handler removes itself and posts
    /// again; reading Handle forces creation. Cross-thread calls use BeginInvoke; on the UI thread
    /// the action runs inline.
    /// </summary>
    private void PostToUi(Action action)
    {
        if (_uiHost.IsDisposed)
            return;
        if (!_uiHost.IsHandleCreated)
        {
            EventHandler? onHandleCreated = null;
            onHandleCreated = (_, _) =>
            {
                _uiHost.HandleCreated -= onHandleCreated;
                PostToUi(action);
            };
            _uiHost.HandleCreated += onHandleCreated;
            _ = _uiHost.Handle;
            return;
        }

        if (_uiHost.InvokeRequired)
            _uiHost.BeginInvoke(action);
        else
            action();
    }

    private void EnsureUiHandles()
    {
        _ = _uiHost.Handle;
    }

    /// <summary>
    /// The interval is at least 5 minutes: a setting of 2 becomes 5, giving 300,000 ms, and 60
    /// gives 3,600,000 ms. A one-shot check also runs after 8 seconds.
    /// </summary>
    private void StartAutoUpdateScheduler()
    {
        if (!Config.Update.AutoCheck || !_updates.IsInstalled)
            return;

        var minutes = Math.Max(5, Config.Update.CheckIntervalMinutes);
        _updateCheckTimer.Interval = (int)Math.Min(TimeSpan.FromMinutes(minutes).TotalMilliseconds, int.MaxValue);
        _updateCheckTimer.Start();

        var startupCheck = new System.Windows.Forms.Timer { Interval = 8000 };
        startupCheck.Tick += (_, _) =>
        {
            startupCheck.Stop();
            startupCheck.Dispose();
            _ = CheckAndNotifyAsync(interactive: false);
        };
        startupCheck.Start();
    }

    /// <summary>
    /// Background checks stay silent, skip while an update is staged, and auto-install by staging
    /// when allowed; otherwise they queue a card once per version. Interactive checks report every
    /// outcome in a dialog and ask before downloading.
    /// </summary>
    private async Task CheckAndNotifyAsync(bool interactive)
    {
        if (!_updates.IsInstalled)
        {
            if (interactive)
            {
                RunOnUi(() => SafeShowDialog(() => DarkDialog.Show(
                    Lang.T("update_not_installed"),
                    AppBranding.Name,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information)));
            }

            return;
        }

        if (!interactive && _updateStaged)
            return;

        // A background check is skipped while another runs. An interactive check runs anyway but
        // releases the flag only if it took it.
        var acquired = Interlocked.CompareExchange(ref _updateCheckInProgress, 1, 0) == 0;
        if (!acquired && !interactive)
            return;

        try
        {
            var outcome = await _updates.CheckAsync().ConfigureAwait(false);
            switch (outcome)
            {
                case UpdateCheckOutcome.Failed:
                    if (interactive)
                    {
                        RunOnUi(() => SafeShowDialog(() => DarkDialog.Show(
                            Lang.T("update_check_failed"),
                            AppBranding.Name,
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning)));
                    }
                    else
                        AppLogger.Warn("Auto update check failed (silent).");
                    return;
                case UpdateCheckOutcome.NoUpdate:
                    if (interactive)
                    {
                        RunOnUi(() => SafeShowDialog(() => DarkDialog.Show(
                            Lang.T("update_up_to_date"),
                            AppBranding.Name,
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Information)));
                    }

                    return;
                case UpdateCheckOutcome.UpdateAvailable:
                    var version = _updates.PendingVersion;
                    if (!interactive && Config.Update.AutoInstall)
                    {
                        _ = SilentStageUpdateAsync(version);
                        return;
                    }

                    if (!interactive)
                    {
                        if (string.Equals(version, _notifiedVersion, StringComparison.Ordinal))
                            return;
                        RunOnUi(() =>
                        {
                            _notifiedVersion = version;
                            // ??= keeps a notice already waiting, such as a post-update notice.
                            // The card appears after the next successful dictation.
                            _pendingUpdateNotice ??= () =>
                                Lang.T("update_available_card", version ?? "", Lang.T("tray_check_updates"));
                        });
                    }
                    else
                    {
                        RunOnUi(() => SafeShowDialog(() =>
                        {
                            var result = DarkDialog.Show(
                                Lang.T("update_available_prompt", version ?? ""),
                                AppBranding.Name,
                                MessageBoxButtons.YesNo,
                                MessageBoxIcon.Question);
                            if (result == DialogResult.Yes)
                                _ = DownloadAndApplyUpdate();
                        }));
                    }

                    return;
            }
        }
        catch (Exception ex)
        {
            AppLogger.Warn($"Update check/notify error: {ex.Message}");
        }
        finally
        {
            if (acquired)
                Interlocked.Exchange(ref _updateCheckInProgress, 0);
        }
    }

    private static void SafeShowDialog(Action show)
    {
        try
        {
            show();
        }
        catch (Exception ex)
        {
            AppLogger.Warn($"Update dialog display failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Downloads without ConfigureAwait(false), so the continuation stays on the calling context. A
    /// failed download shows a balloon; a successful one cancels any recording, then applies and
    /// restarts.
    /// </summary>
    private async Task DownloadAndApplyUpdate()
    {
        if (!await _updates.DownloadAsync())
        {
            RunOnUi(() => ShowTrayBalloon(Lang.T("update_download_failed")));
            return;
        }

        RunOnUi(() =>
        {
            _sessions.CancelRecording();
            _updates.ApplyAndRestart();
        });
    }

    /// <summary>
    /// Downloads once. On success the UI thread marks the update staged, restarts the idle clock so
    /// the 20-second debounce counts from now, and starts the apply poll. On failure staged stays
    /// false, so the next background check tries again.
    /// </summary>
    private async Task SilentStageUpdateAsync(string? version)
    {
        if (_updateStaged)
            return;
        if (Interlocked.CompareExchange(ref _updateStageInProgress, 1, 0) != 0)
            return;

        try
        {
            AppLogger.Info($"Update: silent background download {version}…");
            if (!await _updates.DownloadAsync().ConfigureAwait(false))
            {
                AppLogger.Warn("Update: silent download failed (will retry next tick).");
                return;
            }

            RunOnUi(() =>
            {
                _updateStaged = true;
                _lastNonIdleUtc = DateTime.UtcNow;
                _updateApplyTimer.Start();
                AppLogger.Info($"Update: staged {version}; will apply when idle.");
            });
        }
        catch (Exception ex)
        {
            AppLogger.Warn($"Update: silent staging error: {ex.Message}");
        }
        finally
        {
            Interlocked.Exchange(ref _updateStageInProgress, 0);
        }
    }

    /// <summary>
    /// Apply poll. When it is safe, it applies the update, with a callback that writes the marker
    /// and hides the tray icon before the restart. A false result unstages the update so a later
    /// check downloads it again; an exception lets the timer retry.
    /// </summary>
    private void TryApplyStagedUpdateWhenIdle()
    {
        if (!_updateStaged || _updateApplying)
            return;
        if (!IsSafeToApplyUpdate())
            return;

        _updateApplying = true;
        _updateApplyTimer.Stop();
        AppLogger.Info("Update: idle window reached — applying and restarting.");
        try
        {
            var ok = _updates.ApplySilentlyAndRestart(version =>
            {
                WritePendingUpdateNotice(version);
                _tray.Visible = false;
            });
            if (!ok)
            {
                AppLogger.Warn("Update: no downloaded package to apply, will download again.");
                _updateStaged = false;
                _updateApplying = false;
            }
        }
        catch (Exception ex)
        {
            AppLogger.Warn($"Update: apply-and-restart failed: {ex.Message}");
            _updateApplying = false;
            _updateApplyTimer.Start();
        }
    }

    /// <summary>
    /// Safe means idle, no visible settings or coach window, no legend window open, at least 20
    /// seconds since the last non-idle state, and user activity allowing a background restart.
    /// </summary>
    private bool IsSafeToApplyUpdate()
    {
        if (_sessions.State != AppState.Idle)
            return false;
        if (_settingsForm != null && !_settingsForm.IsDisposed && _settingsForm.Visible)
            return false;
        if (_onboarding != null && !_onboarding.IsDisposed && _onboarding.Visible)
            return false;
        if (Application.OpenForms.OfType<OverlayLegendForm>().Any())
            return false;
        if (DateTime.UtcNow - _lastNonIdleUtc < UpdateIdleDebounce)
            return false;

        return UserActivity.AllowsBackgroundRestart();
    }

    /// <summary>
    /// A blank version writes nothing; write errors are only logged.
    /// </summary>
    private static void WritePendingUpdateNotice(string? version)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(version))
                return;
            Directory.CreateDirectory(AppPaths.UserData);
            File.WriteAllText(PendingUpdateNoticePath, version.Trim());
        }
        catch (Exception ex)
        {
            AppLogger.Warn($"Update: could not write post-update notice marker: {ex.Message}");
        }
    }

    /// <summary>
    /// Reads the marker at startup. A blank marker is deleted. If that version is not running yet,
    /// the file is kept and no notice is queued. Otherwise the notice is queued; the file is
    /// deleted only once the card is shown.
    /// </summary>
    private void PreparePostUpdateNotice()
    {
        try
        {
            var path = PendingUpdateNoticePath;
            if (!File.Exists(path))
                return;
            var target = File.ReadAllText(path).Trim();
            if (string.IsNullOrWhiteSpace(target))
            {
                File.Delete(path);
                return;
            }

            if (!UpdateTimingRules.IsInstalled(target, _updates.CurrentVersion))
                return;

            _pendingUpdateNotice = () => Lang.T("update_installed_notice", AppBranding.Version);
            AppLogger.Info($"Update applied and running (target {target}).");
        }
        catch (Exception ex)
        {
            AppLogger.Warn($"Update: post-update notice failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Skipped when another card was just shown or any other popup is open. The marker is deleted
    /// only after the card is shown, so a notice not yet shown survives a restart.
    /// </summary>
    private void ShowPendingUpdateNoticeAfterDictation(bool otherCardJustShown)
    {
        if (_pendingUpdateNotice == null || otherCardJustShown)
            return;
        if ((_onboarding != null && !_onboarding.IsDisposed)
            || (_trialEngagementForm != null && !_trialEngagementForm.IsDisposed)
            || (_trayEduForm != null && !_trayEduForm.IsDisposed)
            || (_usageTipsForm != null && !_usageTipsForm.IsDisposed))
            return;
        try
        {
            _updateNoticeForm = new UpdateNoticeCardForm(_pendingUpdateNotice());
            _updateNoticeForm.FormClosed += (_, _) => _updateNoticeForm = null;
            _updateNoticeForm.Show();
            _pendingUpdateNotice = null;
            File.Delete(PendingUpdateNoticePath);
            AppLogger.Info("Update notice card shown.");
        }
        catch (Exception ex)
        {
            AppLogger.Warn($"Update: notice card failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Closes the update card once the session leaves Idle.
    /// </summary>
    private void HideUpdateNoticeIfBusy(AppState state)
    {
        if (state != AppState.Idle && _updateNoticeForm is { IsDisposed: false })
            _updateNoticeForm.Close();
    }
}
