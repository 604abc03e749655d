/*
 * Shows a progress card while required downloads run, either the full set or only the selected
 * local model, and closes when they end. StartBootstrap bumps a generation counter and starts
 * RunBootstrapAsync, which leaves the UI thread after its first await and marshals UI work back
 * with Invoke or BeginInvoke. Each failed attempt offers Retry or Cancel. FinishOnUiAsync sets the
 * result, raises BootstrapFinished and closes; _closeRequested lets that close through the
 * FormClosing handler, while a user or application-exit close bumps the generation so the running
 * loop stops at its next check.
 */
using SELVILOR.App.Config;
using SELVILOR.App.Localization;
using SELVILOR.App.Services;

namespace SELVILOR.App.UI;

/// <summary>
/// Owns the first-run download flow end-to-end: shows the progress card and runs
/// <see cref="DependencyBootstrap.RunBootstrapAsync"/>, offering a retry on failure, then
/// closes itself with the outcome.
/// </summary>
public sealed class FirstRunBootstrapForm : DarkCardForm
{
    private readonly AppConfig _config;
    /// <summary>
    /// When true, only the selected local model is fetched; it switches the title, the hint and
    /// which bootstrap method runs.
    /// </summary>
    private readonly bool _selectedModelOnly;
    private readonly Label _statusLabel;
    private readonly Label _hintLabel;
    private readonly ProgressBar _progressBar;
    /// <summary>
    /// Set only by FinishOnUiAsync; until then, closes for reasons other than the user or
    /// application exit are cancelled.
    /// </summary>
    private bool _closeRequested;
    /// <summary>
    /// Incremented by each StartBootstrap and by a user close. A run keeps going only while its
    /// captured number still matches. For example, a start gives 1, the user closes and it becomes
    /// 2, and the loop holding 1 exits at its next check.
    /// </summary>
    private int _workGeneration;
    /// <summary>
    /// Makes sure the form is pinned to the foreground at most once.
    /// </summary>
    private bool _foregroundShown;

    /// <summary>
    /// Written by the worker after each attempt; it is final when BootstrapFinished fires.
    /// </summary>
    public bool Success { get; private set; }

    /// <summary>Raised on the UI thread once the flow finishes and Success is final.</summary>
    public event EventHandler? BootstrapFinished;

    /// <summary>The card's title: the local model's own when only that model is fetched.</summary>
    private string TitleKey => _selectedModelOnly ? "bootstrap_title_local_model" : "bootstrap_title";

    public FirstRunBootstrapForm(AppConfig config, bool selectedModelOnly = false)
    {
        _config = config;
        _selectedModelOnly = selectedModelOnly;
        CardTitle = Lang.T(TitleKey);
        ShowCloseButton = false;
        Width = 540;
        Height = 212;
        ShowInTaskbar = true;

        _statusLabel = new Label
        {
            AutoSize = false,
            Dock = DockStyle.Top,
            Height = 48,
            TextAlign = ContentAlignment.MiddleLeft,
            Text = Lang.T("bootstrap_downloading"),
            Font = DarkTheme.HelpFont,
            ForeColor = DarkTheme.TextPrimary,
            BackColor = Color.Transparent,
        };
        _hintLabel = new Label
        {
            AutoSize = false,
            Dock = DockStyle.Top,
            Height = 44,
            TextAlign = ContentAlignment.MiddleLeft,
            Text = Lang.T(selectedModelOnly
                ? "bootstrap_hint_local_model"
                : DependencyBootstrap.RequiresLocalLlmBootstrap(_config)
                    ? "bootstrap_hint"
                    : "bootstrap_hint_whisper_only"),
            ForeColor = DarkTheme.TextMuted,
            BackColor = Color.Transparent,
        };
        _progressBar = new ProgressBar
        {
            Dock = DockStyle.Top,
            Height = 14,
            Margin = new Padding(0, 8, 0, 0),
            Style = ProgressBarStyle.Continuous,
            Minimum = 0,
            Maximum = 100,
            Value = 0,
            ForeColor = DarkTheme.Accent,
            BackColor = DarkTheme.SurfaceElevated,
        };

        TableLayoutPanel table = new()
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(24, 20, 24, 20),
            RowCount = 3,
            BackColor = DarkTheme.Background,
        };
        table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        table.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        table.Controls.Add(_statusLabel, 0, 0);
        table.Controls.Add(_hintLabel, 0, 1);
        table.Controls.Add(_progressBar, 0, 2);
        ContentPanel.Controls.Add(table);

        FormClosing += (_, e) =>
        {
            // User and application-exit closes go through and retire the current run. Any other
            // close reason is cancelled unless the flow has already asked to close.
            if (e.CloseReason is CloseReason.UserClosing or CloseReason.ApplicationExitCall)
            {
                Interlocked.Increment(ref _workGeneration);
            }
            else if (!_closeRequested)
            {
                e.Cancel = true;
            }
        };
    }

    /// <summary>
    /// Fire and forget: the task is discarded and RunBootstrapAsync catches its own exceptions. A
    /// second call retires the earlier run.
    /// </summary>
    public void StartBootstrap()
    {
        int generation = Interlocked.Increment(ref _workGeneration);
        _ = RunBootstrapAsync(generation);
    }

    private async Task RunBootstrapAsync(int generation)
    {
        // After a 200 ms pause the method runs off the UI thread because of ConfigureAwait(false),
        // so every control access below goes through Invoke or BeginInvoke.
        await Task.Delay(200).ConfigureAwait(false);
        if (generation != _workGeneration || IsDisposed)
        {
            return;
        }
        ShowBootstrapWindowOnce();
        try
        {
            // The condition is rechecked before each retry, so a close between attempts stops
            // further retries.
            while (generation == _workGeneration && !IsDisposed)
            {
                bool bootstrapOk;
                if (_selectedModelOnly)
                {
                    // No cancellation token is passed, so an attempt already running is not
                    // interrupted; the generation only matters between attempts.
                    bootstrapOk = await DependencyBootstrap.RunSelectedLocalModelBootstrapAsync(
                            _config,
                            ReportProgress,
                            CancellationToken.None)
                        .ConfigureAwait(false);
                }
                else
                {
                    bootstrapOk = await DependencyBootstrap.RunBootstrapAsync(
                            _config,
                            ReportProgress,
                            CancellationToken.None)
                        .ConfigureAwait(false);
                }
                Success = bootstrapOk;
                if (Success)
                {
                    break;
                }

                // Gives the failure dialog a detail line even when the bootstrap left no error
                // text.
                if (DependencyBootstrap.LastError is null)
                {
                    DependencyBootstrap.LastError = Lang.T("bootstrap_failed");
                }

                string message = Lang.T("bootstrap_failed") + "\n\n" + DependencyBootstrap.LastError;
                // Cancel, or a window torn down before the dialog, returns false and ends the loop
                // with Success still false.
                if (!await ShowFailureDialogAsync(message))
                {
                    break;
                }
            }

            // Reached after success, Cancel or a retired generation; FinishOnUiAsync closes the
            // form unless it is already disposed.
            await FinishOnUiAsync(Success).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // The safety buffer (about 1 GB) and the data root go with the exception, so a
            // disk-full failure names them in its own message.
            DependencyBootstrap.LastError = BootstrapDiskSpace.MapBootstrapException(
                ex, BootstrapDiskSpace.SafetyBufferBytes, AppPaths.DataRoot);
            AppLogger.Error($"Bootstrap: {ex}");
            if (ex.InnerException is not null)
            {
                AppLogger.Error($"Bootstrap inner: {ex.InnerException}");
            }
            Success = false;
            await FinishOnUiAsync(false).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Skips when no handle exists yet, since BeginInvoke needs one. The flag is checked again on
    /// the UI thread because the first check ran on a worker.
    /// </summary>
    private void ShowBootstrapWindowOnce()
    {
        void ShowOnce()
        {
            if (_foregroundShown || IsDisposed)
            {
                return;
            }
            _foregroundShown = true;
            // Pin above other apps while bootstrap downloads.
            StartupUi.BringFormToFront(this, demandsForeground: true);
        }
        if (_foregroundShown || IsDisposed || !IsHandleCreated)
        {
            return;
        }
        if (InvokeRequired)
        {
            try
            {
                BeginInvoke(ShowOnce);
            }
            catch (ObjectDisposedException)
            {
                // Closed between IsDisposed and BeginInvoke — nothing to show.
            }
        }
        else
        {
            ShowOnce();
        }
    }

    /// <summary>
    /// Used as the progress callback and may run on any thread. The throttle decides whether to
    /// post an update now; ApplyStatus then shows this status and any status that TakePending
    /// returns.
    /// </summary>
    public void ReportProgress(BootstrapStatus status)
    {
        if (IsDisposed || !IsHandleCreated)
        {
            return;
        }
        if (!_uiThrottle.ShouldUpdate(status, false))
        {
            return;
        }
        if (InvokeRequired)
        {
            try
            {
                BeginInvoke(ApplyStatus);
            }
            catch (ObjectDisposedException)
            {
                // User closed mid-download — drop the UI update.
            }
        }
        else
        {
            ApplyStatus();
        }

        void ApplyStatus()
        {
            if (IsDisposed)
            {
                return;
            }
            // Tells the throttle an update was shown, before the labels change.
            _uiThrottle.MarkUpdated();
            _statusLabel.Text = Lang.T(status.MessageKey);
            // ProgressBar.Value throws outside Minimum..Maximum, so the percent is clamped; 105
            // shows 100 and the title ends in 100%.
            _progressBar.Value = Math.Clamp(status.Percent, 0, 100);
            CardTitle = $"{Lang.T(TitleKey)} — {_progressBar.Value}%";
            while (_uiThrottle.TakePending() is { } pending)
            {
                _statusLabel.Text = Lang.T(pending.MessageKey);
                _progressBar.Value = Math.Clamp(pending.Percent, 0, 100);
                CardTitle = $"{Lang.T(TitleKey)} — {_progressBar.Value}%";
            }
        }
    }

    /// <summary>
    /// Shared by ReportProgress on the calling thread and ApplyStatus on the UI thread; constructed
    /// with 400.
    /// </summary>
    private readonly BootstrapUiThrottle _uiThrottle = new(400);

    /// <summary>
    /// Invoke is synchronous, so the worker waits for the user's answer and gets back an
    /// already-completed task: true for Retry, false otherwise.
    /// </summary>
    private Task<bool> ShowFailureDialogAsync(string message)
    {
        TaskCompletionSource<bool> tcs = new();
        void Show()
        {
            DialogResult r = TopmostMessageBox.Show(
                message,
                "GarriRa",
                MessageBoxButtons.RetryCancel,
                MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button1);
            tcs.TrySetResult(r == DialogResult.Retry);
        }
        if (InvokeRequired)
        {
            try
            {
                Invoke(Show);
            }
            catch (ObjectDisposedException)
            {
                // Treat a torn-down window as "stop retrying" so the worker unwinds cleanly.
                tcs.TrySetResult(false);
            }
        }
        else
        {
            Show();
        }
        return tcs.Task;
    }

    private Task FinishOnUiAsync(bool success)
    {
        // RunContinuationsAsynchronously keeps the awaiting worker from resuming inline inside the
        // UI-thread callback.
        TaskCompletionSource tcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
        if (IsDisposed)
        {
            tcs.TrySetResult();
            return tcs.Task;
        }
        void Finish()
        {
            if (IsDisposed)
            {
                tcs.TrySetResult();
                return;
            }
            // Set before Close so the FormClosing handler lets this close through.
            _closeRequested = true;
            DialogResult = success ? DialogResult.OK : DialogResult.Cancel;
            // Raised while the form still exists, after Success and DialogResult are final.
            BootstrapFinished?.Invoke(this, EventArgs.Empty);
            // Handlers run synchronously before this point, so disposal is checked again before
            // hiding and closing.
            if (!IsDisposed)
            {
                Hide();
                Close();
            }
            tcs.TrySetResult();
        }
        if (InvokeRequired)
        {
            try
            {
                Invoke(Finish);
            }
            catch (ObjectDisposedException)
            {
                tcs.TrySetResult();
            }
        }
        else
        {
            Finish();
        }
        return tcs.Task;
    }
}
