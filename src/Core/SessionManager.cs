using System.Diagnostics;
using SELVILOR.App.Audio;
using SELVILOR.App.Config;
using SELVILOR.App.Localization;
using SELVILOR.App.Services;

namespace SELVILOR.App.Core;

/// <summary>Record → transcribe → AI → paste (fail-soft).</summary>
public sealed class SessionManager
{
    /// <summary>Current processing phase.</summary>
    public AppState State
    {
        get { lock (_gate) return _state; }
    }

    /// <summary>
    /// One recorder instance serves every session, so its event handlers are detached and
    /// re-attached per session rather than recreated.
    /// </summary>
    private readonly AudioRecorder _recorder = new();
    private readonly PipelineRunner _pipeline = new();
    /// <summary>
    /// Guards _state, _sessionId, _activeProfile, the timestamps and the cancellation sources;
    /// events are raised outside it where possible.
    /// </summary>
    private readonly object _gate = new();

    private AppState _state = AppState.Idle;
    private ProfileHotkeyBinding? _activeProfile;
    /// <summary>
    /// A 12-character id per recording start; background callbacks compare it so a late signal from
    /// an earlier session is ignored.
    /// </summary>
    private string? _sessionId;

    /// <summary>Id of the profile for the current dictation, or null when idle.</summary>
    public string? ActiveProfileId
    {
        get { return _activeProfile?.Id; }
    }
    private CancellationTokenSource? _processingCts;
    private long _micOpenedTimestamp;
    private CancellationTokenSource? _recordingPreparationCts;
    private Task _recordingPreparation = Task.CompletedTask;
    /// <summary>
    /// Incremented on each entry into RedoReady. For example, a press captured while the value was
    /// 3 is rejected once a later window has raised it to 4.
    /// </summary>
    private long _redoReadySession;

    /// <summary>Generation counter that increments every time the app enters a fresh <see cref="AppState.RedoReady"/> window. A redo request has to carry the session it is answering for, so a late press can tell it already expired. Zero when the app has never entered the waiting state.</summary>
    public long RedoReadySession { get { lock (_gate) return _redoReadySession; } }

    /// <summary>Overlay and tray state.</summary>
    public event Action<AppState, string?>? StateChanged;

    /// <summary>After the Stop button — estimated processing time in seconds and whether the remote backend handles the work.</summary>
    public event Action<double, bool>? ProcessingStarted;

    /// <summary>System tray balloon notification.</summary>
    public event Action<string, bool>? Notify;

    /// <summary>Blocking error dialog after recording aborts.</summary>
    public event Action<string>? ShowErrorDialog;

    /// <summary>Live-microphone level for the recording bars.</summary>
    public event Action<float>? AudioLevelChanged;

    /// <summary>Fires once per completed dictation with the length of the recording in seconds.</summary>
    public event Action<double>? DictationSucceeded;

    /// <summary>Fires once per completed redo. Kept apart from <see cref="DictationSucceeded"/> because a redo re-does the same recording rather than starting a new one.</summary>
    public event Action? RedoSucceeded;

    /// <summary>Forwarded from the pipeline so the UI can nudge the user.</summary>
    public event Action<string>? UserNotice;

    public SessionManager()
    {
        // Re-raised through this class so the UI subscribes in one place, not to the private
        // pipeline.
        _pipeline.UserNotice += msg => UserNotice?.Invoke(msg);
    }

    /// <summary>Starts recording for a context profile.</summary>
    public bool TryStartRecording(ProfileHotkeyBinding profile, long hotkeyTimestamp, Func<CancellationToken, Task> prepareInBackground)
    {
        // Validation runs before the state lock, so a broken environment is reported even when
        // another session is already busy.
        if (!TryValidateRecordingStart(profile, out var dialogMessage, out var notifyMessage))
        {
            if (!string.IsNullOrEmpty(notifyMessage)) Notify?.Invoke(notifyMessage, true);
            if (!string.IsNullOrEmpty(dialogMessage)) ShowErrorDialog?.Invoke(dialogMessage);
            return false;
        }

        string sessionId;
        lock (_gate)
        {
            if (_state != AppState.Idle)
            {
                if (_state == AppState.Preparing)
                    Notify?.Invoke(Lang.T("notify_preparing_busy"), false);
                else if (_state == AppState.Recording)
                    Notify?.Invoke(Lang.T("notify_recording_busy"), false);
                else
                    Notify?.Invoke(Lang.T("notify_processing_busy"), false);
                return false;
            }

            _activeProfile = profile;
            // Set together with the Preparing state under one lock, so every later step can check
            // that it still belongs to this start.
            sessionId = _sessionId = Guid.NewGuid().ToString("N")[..12];
            _micOpenedTimestamp = Stopwatch.GetTimestamp();
            _state = AppState.Preparing;
        }

        // The target window is taken before the overlay changes state, so the paste later goes to
        // the window that was active when the key was pressed.
        TargetWindowFocus.Capture();
        SetState(AppState.Preparing, profile.Id);

        try
        {
            var config = AppHost.Instance.Config;
            long micOpened;
            lock (_gate)
            {
                // A cancel between the two locks clears _sessionId; this check stops the recorder
                // from being started for a session that has already ended.
                if (_sessionId != sessionId) return false;
                _recorder.AudioLevelChanged += OnRecorderLevel;
                // The handlers are removed before being added because ResetIdle may not have run
                // since the last session, and this keeps them from doubling.
                _recorder.MaxDurationReached -= OnRecorderMaxDuration;
                _recorder.MaxDurationReached += OnRecorderMaxDuration;
                _recorder.FirstSignal -= OnRecorderFirstSignal;
                _recorder.FirstSignal += OnRecorderFirstSignal;
                // Taken again here so the accidental-press window and the fallback timer count
                // from the moment the microphone actually opens, not from the first lock.
                micOpened = _micOpenedTimestamp = Stopwatch.GetTimestamp();
                _recorder.Start(config, sessionId,
                    maxDurationSeconds: 900,
                    hotkeyTimestamp: hotkeyTimestamp);
                StartRecordingPreparation(prepareInBackground);
            }
            AppLogger.Info("Recording started: " + profile.Id);
            // Fallback in case the recorder never reports a first signal; ShowRecording runs at
            // most once per session because it checks for Preparing.
            _ = ShowRecordingAfterMaxWaitAsync(sessionId, micOpened);
            return true;
        }
        catch (Exception ex)
        {
            AppLogger.Error(ex.Message);
            // Any failure while starting the recorder or preparation returns the manager to Idle,
            // so the next hotkey press is accepted.
            ResetIdle();
            Notify?.Invoke(Lang.T("notify_recording_error", ex.Message), true);
            ShowErrorDialog?.Invoke(ex.Message);
            return false;
        }
    }

    /// <summary>True when the second press should cancel (quick bounce right after start).</summary>
    public bool IsSecondPressAccidental
    {
        get
        {
            lock (_gate)
            {
                return RecordingStartRules.IsAccidentalSecondPress(Stopwatch.GetElapsedTime(_micOpenedTimestamp));
            }
        }
    }

    /// <summary>
    /// Raised on the recorder's thread; handing off to the pool keeps the state change and UI
    /// dispatch out of the capture callback.
    /// </summary>
    private void OnRecorderFirstSignal(string sessionId)
    {
        _ = Task.Run(() => ShowRecording(sessionId));
    }

    private async Task ShowRecordingAfterMaxWaitAsync(string sessionId, long micOpened)
    {
        // Waits only for whatever part of the maximum signal wait has not already passed since the
        // microphone opened.
        await Task.Delay(RecordingStartRules.RemainingWaitForSignal(Stopwatch.GetElapsedTime(micOpened)))
            .ConfigureAwait(false);
        ShowRecording(sessionId);
    }

    private void ShowRecording(string sessionId)
    {
        string? profileId;
        lock (_gate)
        {
            // Either the first signal or the fallback timer may arrive first; only the first one
            // for the live session moves Preparing to Recording.
            if (_state != AppState.Preparing || _sessionId != sessionId)
                return;
            _state = AppState.Recording;
            profileId = _activeProfile?.Id;
        }

        SetState(AppState.Recording, profileId);
    }

    private void StartRecordingPreparation(Func<CancellationToken, Task> prepareInBackground)
    {
        var cts = new CancellationTokenSource();
        // The preparation runs alongside recording; StopAndProcess later waits for it before
        // transcribing.
        var prep = Task.Run(() => prepareInBackground(cts.Token));
        // Failures are only logged here; the same task is still awaited in RunProcessing, where a
        // fault reaches the error handlers.
        _ = prep.ContinueWith(
            t => AppLogger.Warn("Preparation during recording failed: " + t.Exception?.GetBaseException().Message),
            TaskContinuationOptions.OnlyOnFaulted);
        lock (_gate)
        {
            _recordingPreparationCts = cts;
            _recordingPreparation = prep;
        }
    }

    private void CancelRecordingPreparation()
    {
        lock (_gate)
        {
            if (_recordingPreparationCts is null) return;
            _recordingPreparationCts.Cancel();
        }
    }

    /// <summary>Switches the context profile mid-recording. Rejected outside Preparing/Recording.</summary>
    public bool TrySetActiveMode(string profileId)
    {
        // An unknown id is rejected before locking, which leaves the current profile unchanged.
        var profile = AppHost.Instance.Config.Hotkeys.Profiles.FirstOrDefault(p => p.Id == profileId);
        if (profile is null) return false;

        lock (_gate)
        {
            if (_state != AppState.Recording && _state != AppState.Preparing) return false;
            _activeProfile = profile;
        }
        AppLogger.Info("Mode switched mid-session: " + profileId);
        return true;
    }

    private static bool TryValidateRecordingStart(ProfileHotkeyBinding profile, out string? dialogMessage, out string? notifyMessage)
    {
        dialogMessage = null;
        notifyMessage = null;
        var config = AppHost.Instance.Config;

        var blocking = EnvironmentHealth.Check(config).Where(i => i.Blocking).ToList();
        if (blocking.Count > 0)
        {
            dialogMessage = EnvironmentHealth.FormatIssues(blocking);
            // When the cloud light feature is enabled, the first blocking issue is shown;
            // otherwise the message names the missing Whisper setup.
            notifyMessage = SkipsWhisperRecordingLimit(config)
                ? Lang.T("notify_error", blocking[0].Message)
                : Lang.T("notify_whisper_missing");
            return false;
        }

        // The cloud light path needs AI, so recording is refused rather than producing text that
        // could not be processed.
        if (CloudLightFeature.IsEnabled(config) && !AiFeature.IsAiEnabled(config))
        {
            dialogMessage = notifyMessage = Lang.T("error_ai_disabled");
            return false;
        }

        return true;
    }

    /// <summary>Stops recording without pasting; discards the temp file.</summary>
    public void CancelRecording()
    {
        lock (_gate)
        {
            if (_state != AppState.Recording && _state != AppState.Preparing) return;
            _recorder.AudioLevelChanged -= OnRecorderLevel;
            // Done under the lock so StopAndProcess cannot take the same recording at the same
            // moment.
            _recorder.StopAndDiscard();
            CancelRecordingPreparation();
            _activeProfile = null;
            _sessionId = null;
            _state = AppState.Idle;
            TargetWindowFocus.Clear();
        }

        SetState(AppState.Idle, null);
        LocalLlmWarmHost.CancelModelPreload();
        LocalLlmWarmHost.OnLocalAiActivityCompleted();
        AppLogger.Info("Recording cancelled (Esc or quick second press)");
        Notify?.Invoke(Lang.T("notify_recording_cancelled"), false);
    }

    /// <summary>Hard-cancels processing while transcription, correction, or other async work is running.</summary>
    public void CancelProcessing()
    {
        lock (_gate)
        {
            // Checked first so that a press with nothing running is not logged as a cancellation.
            if (_state != AppState.Processing) return;
        }

        AppLogger.Info("Processing cancelled (Esc / Stop)");

        CancellationTokenSource? cts;
        lock (_gate)
        {
            cts = _processingCts;
        }

        // The run's finally block may dispose this source between reading and cancelling; that
        // race is ignored.
        try { cts?.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    /// <summary>End recording, transcribe, optionally AI, paste.</summary>
    public void StopAndProcess()
    {
        ProfileHotkeyBinding profile;
        string? wavPath = null;
        Task recordingPreparation;
        lock (_gate)
        {
            // Preparing is rejected too, so a stop before the first signal counts as "not
            // recording" rather than processing an empty capture.
            if (_state != AppState.Recording || _activeProfile is null)
            {
                Notify?.Invoke(Lang.T("notify_no_recording"), false);
                AppLogger.Warn("Stop pressed but not recording.");
                return;
            }

            profile = _activeProfile;
            _recorder.AudioLevelChanged -= OnRecorderLevel;
            wavPath = _recorder.CurrentPath;
            // Only the capture stops here; writing the buffered audio to disk continues as the
            // flush task that RunProcessing awaits.
            _recorder.StopCaptureOnly();
            recordingPreparation = _recordingPreparation;
            _state = AppState.Processing;
        }

        AppLogger.Info($"Stop — capture ended, flushing RAM… {wavPath}");
        SetState(AppState.Processing, profile.Id);
        Notify?.Invoke(Lang.T("notify_processing"), false);
        RunProcessing(profile, wavPath, _recorder.FlushToDiskAsync(), isRedo: false, recordingPreparation);
    }

    /// <summary>Enters the window right after a dictation has been pasted, during which a press of the dictation key is taken as "redo" instead of a new recording. Returns false (and does nothing) when another state is already in flight.</summary>
    public bool TryEnterRedoReady()
    {
        lock (_gate)
        {
            if (_state != AppState.Idle) return false;
            _state = AppState.RedoReady;
            _redoReadySession++;
        }
        // Taken only for an external window, so that a redo pastes where the last dictation went.
        TargetWindowFocus.CaptureIfExternal();
        SetState(AppState.RedoReady, AppHost.Instance.Config.Output.LastDictationMode);
        AppLogger.Info("Redo ready (previous recording)");
        return true;
    }

    /// <summary>Backs out of the RedoReady window without redoing anything. No effect outside RedoReady, so it never stomps a state that has already moved on.</summary>
    public void CancelRedoReady()
    {
        lock (_gate)
        {
            if (_state != AppState.RedoReady) return;
            _state = AppState.Idle;
            TargetWindowFocus.Clear();
        }
        SetState(AppState.Idle, null);
        AppLogger.Info("Redo cancelled");
    }

    /// <summary>True when a redo request for <paramref name="expectedRedoSession"/> is still the current one and the app is still waiting for exactly that session to be redone. With no expectation on record the app must be idle.</summary>
    internal static bool CanStartRedo(AppState state, long currentRedoSession, long? expectedRedoSession) =>
        expectedRedoSession is null ? state == AppState.Idle : state == AppState.RedoReady && currentRedoSession == expectedRedoSession.Value;

    /// <summary>Re-runs transcription and post-processing against an already-saved recording, instead of starting a new one. A redo that no longer matches the RedoReady window it was meant for (see <see cref="CanStartRedo"/>) is rejected.</summary>
    public bool TryStartRedo(ProfileHotkeyBinding profile, string wavPath, long? expectedRedoSession)
    {
        lock (_gate)
        {
            // Checked once before the slower validation and again after it, since the window may
            // expire or be replaced while validating.
            if (!CanStartRedo(_state, _redoReadySession, expectedRedoSession))
            {
                AppLogger.Info("Redo start skipped - the waiting state was left or replaced meanwhile");
                return false;
            }
        }

        if (!TryValidateRecordingStart(profile, out var dialogMessage, out var notifyMessage))
        {
            CancelRedoReady();
            if (!string.IsNullOrEmpty(notifyMessage)) Notify?.Invoke(notifyMessage, true);
            if (!string.IsNullOrEmpty(dialogMessage)) ShowErrorDialog?.Invoke(dialogMessage);
            return false;
        }

        lock (_gate)
        {
            if (!CanStartRedo(_state, _redoReadySession, expectedRedoSession)) return false;
            _activeProfile = profile;
            _state = AppState.Processing;
        }
        TargetWindowFocus.CaptureIfExternal();

        AppLogger.Info("Redo — reprocessing previous recording as " + profile.Id);
        SetState(AppState.Processing, profile.Id);
        Notify?.Invoke(Lang.T("notify_processing"), false);
        // A redo uses the saved file, so there is no flush or preparation to wait for.
        RunProcessing(profile, wavPath, Task.CompletedTask, isRedo: true, Task.CompletedTask);
        return true;
    }

    private void RunProcessing(ProfileHotkeyBinding profile, string wavPath, Task flushTask, bool isRedo, Task preparation)
    {
        // Cancel any prior processing run before starting a new one.
        CancellationTokenSource cts = new();
        CancellationTokenSource? prior;
        lock (_gate)
        {
            prior = _processingCts;
            _processingCts = cts;
        }
        try { prior?.Cancel(); } catch (ObjectDisposedException) { }
        var ct = cts.Token;

        _ = Task.Run(async () =>
        {
            try
            {
                // Stops a run that was cancelled before the thread pool picked it up.
                ct.ThrowIfCancellationRequested();
                await flushTask.ConfigureAwait(false);
                // Cancelling processing while waiting also cancels the background preparation.
                using (ct.Register(CancelRecordingPreparation))
                {
                    // WaitAsync lets a cancel end the wait even if the preparation ignores its
                    // token.
                    await preparation.WaitAsync(ct).ConfigureAwait(false);
                }

                AppLogger.Info($"Stop — processing {wavPath}");
                // A missing file also covers a redo whose saved recording has since been removed.
                if (string.IsNullOrEmpty(wavPath) || !File.Exists(wavPath))
                    throw new FileNotFoundException(Lang.T("notify_file_missing"));

                // Disposed once the pipeline finishes, also on cancel.
                using var prepared = RecordingSilenceTrimmer.Prepare(wavPath);
                var path = prepared.PathToUse;
                // A failed estimate gives 0 seconds rather than stopping processing.
                var totalSec = ReportEta(profile, path);

                var progress = new Progress<string>(msg => Notify?.Invoke(msg, false));
                await _pipeline.RunAsync(profile, path, AppHost.Instance.Config, progress, ct, true);

                if (isRedo) RedoSucceeded?.Invoke();
                else DictationSucceeded?.Invoke(totalSec);
                Notify?.Invoke(Lang.T("notify_done"), false);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested && CloudErrorText.IsNetworkFailure(ex))
            {
                AppLogger.Error($"Processing failed - network unavailable: {ex}");
                Notify?.Invoke(Lang.T("notify_network_unavailable"), true);
                ShowErrorDialog?.Invoke(Lang.T("error_network_unavailable"));
            }
            catch (OperationCanceledException)
            {
                Notify?.Invoke(Lang.T("notify_processing_cancelled"), false);
            }
            catch (Exception ex)
            {
                AppLogger.Error(ex.ToString());
                Notify?.Invoke(Lang.T("notify_error", ex.Message), true);
                ShowErrorDialog?.Invoke(ex.Message);
            }
            finally
            {
                // Only fresh recordings are stored, so a redo does not replace the file it was
                // reading from.
                if (!isRedo) KeepLastRecording(wavPath);
                lock (_gate)
                {
                    // Cleared only while it still belongs to this run, as a later run may already
                    // have stored its own.
                    if (ReferenceEquals(_processingCts, cts))
                        _processingCts = null;
                }

                cts.Dispose();
                // Every outcome, success, error or cancel, ends in Idle and detaches the recorder
                // handlers.
                ResetIdle();
            }
        });
    }

    /// <summary>Best-effort: a disk-full or permission error here must never stop the recording itself from being pasted.</summary>
    private static void KeepLastRecording(string wavPath)
    {
        try { LastRecordingStore.Keep(wavPath, AppHost.Instance.Config.Output.KeepLastRecording); }
        catch (Exception ex) { AppLogger.Warn("Keep last recording failed: " + ex.Message); }
    }

    /// <summary>Estimates the pipeline total and tells the UI up front. Returns the recording's own length in seconds.</summary>
    private double ReportEta(ProfileHotkeyBinding profile, string wavPath)
    {
        double audioSeconds = 0;
        try
        {
            var config = AppHost.Instance.Config;
            audioSeconds = WavDuration.Seconds(wavPath);

            var (steps, cloud) = BuildEtaPlan(profile, config);

            var etaSeconds = ProcessingEtaEstimator.PredictSeconds(steps, audioSeconds);
            RunOnUiSafe(() => ProcessingStarted?.Invoke(etaSeconds, cloud));
        }
        catch (Exception ex) { AppLogger.Warn("ETA estimate skipped: " + ex.Message); }
        return audioSeconds;
    }

    /// <summary>The ordered steps the pipeline is expected to execute for this configuration, and whether the work runs in the cloud.</summary>
    private static (IReadOnlyList<ProcessingPhaseKind> Steps, bool Cloud) BuildEtaPlan(ProfileHotkeyBinding profile, AppConfig config)
    {
        // Cloud light replaces the whole pipeline with one remote step, so it is checked before
        // any other setting.
        if (CloudLightFeature.IsEnabled(config))
            return ([ProcessingPhaseKind.CloudLight], Cloud: true);

        var local = AiBackendMode.IsLocal(config);

        // When privacy settings block the AI step, only local transcription is planned, even for
        // translate profiles.
        if (PrivacyCloudGate.BlocksAiStep(config))
            return ([ProcessingPhaseKind.Transcribe], Cloud: false);

        if (DictationProfile.IsTranslate(profile.Id))
            return ([ProcessingPhaseKind.Transcribe, local ? ProcessingPhaseKind.TranslateLocal : ProcessingPhaseKind.TranslateCloud], Cloud: !local);

        if (AiFeature.IsRefineEnabled(config))
            return ([ProcessingPhaseKind.Transcribe, local ? ProcessingPhaseKind.RefineLocal : ProcessingPhaseKind.RefineCloud], Cloud: !local);

        return ([ProcessingPhaseKind.Transcribe], Cloud: false);
    }

    private static void RunOnUiSafe(Action action)
    {
        // If dispatching to the UI thread fails, the action runs on the calling thread, so the
        // notice is still delivered.
        try { AppHost.Instance.RunOnUi(action); }
        catch { action(); }
    }

    private void OnRecorderLevel(float level)
    {
        AudioLevelChanged?.Invoke(level);
    }

    private void OnRecorderMaxDuration()
    {
        var maxMin = RecordingLimits.MaxRecordingMinutes;
        // Must match the maxDurationSeconds passed to the recorder.
        AppLogger.Info("Recording auto-stop: max 900s");
        try
        {
            AppHost.Instance.RunOnUi(() =>
            {
                Notify?.Invoke(Lang.T("notify_max_recording_duration", maxMin), false);
                // The overlay is given StopAndProcess so the user can hand the capped recording
                // straight on to processing.
                AppHost.Instance.ShowMaxDurationHandoffOnOverlay(StopAndProcess);
            });
        }
        catch
        {
            Notify?.Invoke(Lang.T("notify_max_recording_duration", maxMin), false);
            AppHost.Instance.ShowMaxDurationHandoffOnOverlay(StopAndProcess);
        }
    }

    private static bool SkipsWhisperRecordingLimit(AppConfig config) => CloudLightFeature.IsEnabled(config);

    private void ResetIdle()
    {
        lock (_gate)
        {
            _activeProfile = null;
            _sessionId = null;
            _state = AppState.Idle;
            TargetWindowFocus.Clear();
        }

        _recorder.AudioLevelChanged -= OnRecorderLevel;
        _recorder.MaxDurationReached -= OnRecorderMaxDuration;
        _recorder.FirstSignal -= OnRecorderFirstSignal;
        SetState(AppState.Idle, null);
    }

    private void SetState(AppState state, string? detail)
    {
        try
        {
            AppHost.Instance.RunOnUi(() => StateChanged?.Invoke(state, detail));
        }
        catch
        {
            StateChanged?.Invoke(state, detail);
        }
    }
}
