/*
 * Keeps a local language-model backend warm around recording and refine work. It starts the shared
 * router, loads the model, reads the model file once into the OS file cache, restarts the router
 * when the chosen model changes, and unloads the model after an idle timeout. Each background job
 * lives in its own task slot, set under State.Gate, so concurrent callers join one task while it
 * is in flight, and each job clears its own slot in a finally block once complete. Recording
 * warmup waits for a model swap, then the file prewarm, then the router; refine waits for the
 * model load. Shutdown is hooked to application and process exit.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.ExceptionServices;
using SELVILOR.App.Config;

namespace SELVILOR.App.Services;

public static class LocalLlmWarmHost
{
    /// <summary>
    /// All static members share this single instance; its task slots, prewarm marker and idle timer
    /// are changed only under State.Gate.
    /// </summary>
    private static readonly LocalLlmWarmHostState State = new();

    /// <summary>
    /// Both exit events may fire in one run, so Shutdown can be called twice; the second call finds
    /// the state already reset.
    /// </summary>
    static LocalLlmWarmHost()
    {
        System.Windows.Forms.Application.ApplicationExit += (_, _) => Shutdown();
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Shutdown();
    }

    /// <summary>
    /// Reports the chat client's shared server flag directly; no task slot held here is consulted.
    /// </summary>
    public static bool IsRunning => LocalLlmChatClient.IsSharedRunning;

    public static bool IsServerSwapInProgress
    {
        get
        {
            lock (State.Gate)
                return LocalLlmWarmHostState.IsInFlight(State.ServerSwapTask);
        }
    }

    public static Task WaitForServerSwapAsync(CancellationToken ct = default) =>
        WaitServerSwapTaskAsync(ct);

    /// <summary>
    /// True when no prewarm is needed (local LLM off or model file missing) or when the last
    /// finished prewarm was for the configured id, e.g. marker "a" with LocalModel "b" stays false
    /// until the prewarm for b ends.
    /// </summary>
    public static bool IsModelFilePrewarmReady(AppConfig config) =>
        !NeedsModelFilePrewarm(config)
        || string.Equals(State.PrewarmCompletedModelId, config.Ai.LocalModel, StringComparison.Ordinal);

    public static bool IsModelFilePrewarmInProgress
    {
        get
        {
            lock (State.Gate)
                return LocalLlmWarmHostState.IsInFlight(State.ModelFilePrewarmTask);
        }
    }

    public static Task WaitForModelFilePrewarmAsync(CancellationToken ct = default) =>
        WaitFilePrewarmTaskAsync(ct);

    public static bool ProfileUsesLocalTextGemma(AppConfig config, string profileId) =>
        LocalLlmWarmRules.ShouldPreloadTextGemmaOnRecording(config, profileId);

    // Rögzítés indítása: Gemma előzetes betöltés (idle timer reset), mielőtt Whisper fut rá.
    public static void OnRecordingStarted(AppConfig config, string profileId)
    {
        // With preload wanted, only the model load is started, not ApplyPolicy's router and file
        // prewarm; the timer is reset only for an already loaded model, because
        // ResetIdleUnloadTimer arms nothing otherwise and a finishing load arms it itself.
        if (LocalLlmWarmRules.ShouldPreloadTextGemmaOnRecording(config, profileId))
        {
            EnsureModelLoadStartedIfNeeded(config);
            if (LocalLlmChatClient.IsModelLoaded(config.Ai.LocalModel))
                ResetIdleUnloadTimer();
            return;
        }

        ApplyPolicy(config, profileId);
    }

    public static async Task EnsureRecordingWarmupAsync(AppConfig config, string profileId, CancellationToken ct)
    {
        if (!LocalLlmWarmRules.ShouldPreloadTextGemmaOnRecording(config, profileId))
            return;

        // The swap is awaited first because a swap ends by starting a forced file prewarm, so the
        // prewarm slot read below then holds that new task.
        await WaitServerSwapTaskAsync(ct).ConfigureAwait(false);
        // A swap started by a later model change after the wait returned is not awaited again; the
        // caller gets an exception instead.
        if (IsServerSwapInProgress)
            throw new InvalidOperationException("Model switch still in progress.");

        await WaitFilePrewarmTaskAsync(ct).ConfigureAwait(false);

        await EnsureServerReadyAsync(config, ct).ConfigureAwait(false);
    }

    public static async Task EnsureWarmBeforeRefineAsync(AppConfig config, CancellationToken ct)
    {
        if (!LocalLlmWarmRules.IsLocalLlmEnabled(config))
            return;

        // Joins or starts the shared preload, then asks the client again: ModelLoadCoreAsync only
        // logs its failures, so a failed preload surfaces as an exception from
        // EnsureModelLoadedAsync here.
        await WaitModelLoadTaskAsync(config, ct).ConfigureAwait(false);
        await LocalLlmChatClient.EnsureModelLoadedAsync(config, ct).ConfigureAwait(false);
        ResetIdleUnloadTimer();
    }

    public static void ApplyPolicy(AppConfig config, string? profileId = null)
    {
        // A config with local LLM off tears down every slot, the timer and the shared client.
        if (!LocalLlmWarmRules.IsLocalLlmEnabled(config))
        {
            Shutdown();
            return;
        }

        // While a swap runs nothing is started here; the swap brings up the router and a forced
        // prewarm itself.
        if (IsServerSwapInProgress)
            return;

        EnsureServerStarted(config);
        EnsureModelFilePrewarmStarted(config);

        if (LocalLlmChatClient.IsModelLoaded(config.Ai.LocalModel))
            ResetIdleUnloadTimer();
    }

    public static void OnLocalModelChanged(AppConfig config)
    {
        if (!LocalLlmWarmRules.IsLocalLlmEnabled(config))
            return;

        // Under one lock the old model's timer, load and prewarm slots and marker are cleared,
        // then a swap is started unless one is already in flight, in which case that swap is kept
        // and none is added.
        lock (State.Gate)
        {
            State.IdleUnloadTimer?.Dispose();
            State.IdleUnloadTimer = null;
            // Dropping a slot does not stop a running job; later waits simply no longer await it.
            State.ModelLoadTask = null;
            State.ModelFilePrewarmTask = null;
            State.PrewarmCompletedModelId = null;

            if (LocalLlmWarmHostState.IsInFlight(State.ServerSwapTask))
                return;

            State.ServerSwapTask = SwapServerAfterModelChangeAsync(config);
        }
    }

    public static void OnLocalAiActivityCompleted()
    {
        // Restarts the idle countdown after each local AI use, only while some model is loaded.
        if (!LocalLlmChatClient.IsModelLoaded())
            return;

        ResetIdleUnloadTimer();
    }

    public static void Touch()
    {
        ResetIdleUnloadTimer();
    }

    public static void CancelModelPreload()
    {
        // Only forgets the task; the load keeps running, since it was started with
        // CancellationToken.None, and its finally finds the slot null and leaves it.
        lock (State.Gate)
            State.ModelLoadTask = null;
    }

    public static void Shutdown()
    {
        lock (State.Gate)
            State.ResetAll();

        // ResetShared runs after the lock is released, so the client is not called while Gate is
        // held.
        LocalLlmChatClient.ResetShared();
    }

    private static async Task WaitServerSwapTaskAsync(CancellationToken ct)
    {
        Task? swapTask;
        lock (State.Gate)
            swapTask = State.ServerSwapTask;

        // A finished swap stays stored; only one still in flight is waited for, so an old failure
        // is not thrown again.
        if (LocalLlmWarmHostState.IsInFlight(swapTask))
            await swapTask!.WaitAsync(ct).ConfigureAwait(false);
    }

    private static async Task WaitFilePrewarmTaskAsync(CancellationToken ct)
    {
        Task? prewarmTask;
        lock (State.Gate)
            prewarmTask = State.ModelFilePrewarmTask;

        // Unlike the swap wait, any stored task is awaited; FilePrewarmAsync catches errors from
        // its reading, so a finished one does not rethrow a read failure.
        if (prewarmTask is not null)
            await prewarmTask.WaitAsync(ct).ConfigureAwait(false);
    }

    private static async Task EnsureServerReadyAsync(AppConfig config, CancellationToken ct)
    {
        if (IsServerSwapInProgress)
            await WaitServerSwapTaskAsync(ct).ConfigureAwait(false);

        if (LocalLlmChatClient.IsSharedRunning)
            return;

        EnsureServerStarted(config);

        Task? startTask;
        lock (State.Gate)
            startTask = State.ServerStartTask;

        if (startTask is not null)
            await startTask.WaitAsync(ct).ConfigureAwait(false);

        // ServerStartAsync only logs failures, so this direct call is what lets a failed start
        // reach the caller.
        await LocalLlmChatClient.EnsureServerAsync(config, ct, preferLoaded: true)
            .ConfigureAwait(false);
    }

    private static async Task WaitModelLoadTaskAsync(AppConfig config, CancellationToken ct)
    {
        // Starts or joins the shared load; the slot reads null when the model was already loaded
        // or a load finished and cleared itself, and then nothing is awaited.
        EnsureModelLoadStarted(config);

        Task? loadTask;
        lock (State.Gate)
            loadTask = State.ModelLoadTask;

        if (loadTask is not null)
            await loadTask.WaitAsync(ct).ConfigureAwait(false);
    }

    private static void EnsureServerStarted(AppConfig config)
    {
        lock (State.Gate)
        {
            // The lock is re-entered through IsServerSwapInProgress, which Monitor allows because
            // it is reentrant. Concurrent callers share one start task while it is in flight.
            if (IsServerSwapInProgress || LocalLlmChatClient.IsSharedRunning)
                return;

            if (!LocalLlmWarmHostState.IsInFlight(State.ServerStartTask))
                State.ServerStartTask = ServerStartAsync(config);
        }
    }

    private static void EnsureModelLoadStarted(AppConfig config)
    {
        lock (State.Gate)
        {
            if (LocalLlmChatClient.IsModelLoaded(config.Ai.LocalModel))
                return;

            if (!LocalLlmWarmHostState.IsInFlight(State.ModelLoadTask))
                State.ModelLoadTask = ModelLoadAsync(config);
        }
    }

    private static void EnsureModelLoadStartedIfNeeded(AppConfig config)
    {
        // A cheap check without the lock; EnsureModelLoadStarted repeats it under the lock before
        // starting anything.
        if (LocalLlmChatClient.IsModelLoaded(config.Ai.LocalModel))
            return;

        EnsureModelLoadStarted(config);
    }

    private static bool NeedsModelFilePrewarm(AppConfig config) =>
        LocalLlmWarmRules.IsLocalLlmEnabled(config)
        && File.Exists(LocalLlmModelCatalog.GetModelPath(config));

    private static void EnsureModelFilePrewarmStarted(AppConfig config, bool force = false)
    {
        // Only the swap passes force: it clears the marker so the same model file is read again
        // after the router restart; a prewarm already in flight is kept and sets the marker when
        // it ends.
        if (!NeedsModelFilePrewarm(config))
            return;

        lock (State.Gate)
        {
            if (!force
                && string.Equals(State.PrewarmCompletedModelId, config.Ai.LocalModel, StringComparison.Ordinal))
                return;

            if (force)
                State.PrewarmCompletedModelId = null;

            if (!LocalLlmWarmHostState.IsInFlight(State.ModelFilePrewarmTask))
                State.ModelFilePrewarmTask = FilePrewarmAsync(config);
        }
    }

    private static void ResetIdleUnloadTimer()
    {
        lock (State.Gate)
        {
            // The timer is one-shot (period InfiniteTimeSpan) and replaced on every call, so each
            // activity restarts a full IdleTimeout countdown; with no model loaded no timer is
            // left armed.
            State.IdleUnloadTimer?.Dispose();
            State.IdleUnloadTimer = null;

            if (!LocalLlmChatClient.IsModelLoaded())
                return;

            State.IdleUnloadTimer = new System.Threading.Timer(_ => OnIdleUnloadTimeout(), null,
                LocalLlmWarmDefaults.IdleTimeout, Timeout.InfiniteTimeSpan);
        }
    }

    private static void ClearIdleUnloadTimer()
    {
        lock (State.Gate)
        {
            State.IdleUnloadTimer?.Dispose();
            State.IdleUnloadTimer = null;
        }
    }

    private static void OnIdleUnloadTimeout()
    {
        // Runs on a thread-pool thread when the timer fires; the model may have been unloaded
        // meanwhile, so it is checked again, and the discarded task catches its own unload errors.
        if (!LocalLlmChatClient.IsModelLoaded())
            return;

        AppLogger.Info($"Local LLM: idle timeout ({LocalLlmWarmDefaults.IdleTimeout.TotalMinutes:0} min) — unloading model from VRAM (router stays up).");
        _ = UnloadModelSafeAsync();
    }

    private static async Task ServerStartAsync(AppConfig config)
    {
        // A router start failure is logged and swallowed, leaving the stored task completed
        // without fault, so callers joining it learn nothing from it.
        try
        {
            await LocalLlmChatClient.EnsureServerAsync(config, CancellationToken.None, preferLoaded: true)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Local LLM router start failed: " + ex.Message);
        }
        finally
        {
            lock (State.Gate)
            {
                // The IsCompleted check keeps a newer task that replaced this one. The finally
                // block runs before this task is marked complete, so the task stays stored; once
                // done it counts as not in flight, and the next Ensure call starts a new one.
                if (State.ServerStartTask is { IsCompleted: true })
                    State.ServerStartTask = null;
            }
        }
    }

    private static Task ModelLoadAsync(AppConfig config)
    {
        // LongRunning gives the load its own thread so work the client does before its first await
        // holds neither the caller nor a pool thread; Unwrap makes the returned task finish when
        // the async load ends rather than when the delegate returns its inner task.
        return Task.Factory
            .StartNew(
                () => ModelLoadCoreAsync(config),
                CancellationToken.None,
                TaskCreationOptions.LongRunning,
                TaskScheduler.Default)
            .Unwrap();
    }

    private static async Task ModelLoadCoreAsync(AppConfig config)
    {
        try
        {
            await LocalLlmChatClient.EnsureModelLoadedAsync(config, CancellationToken.None).ConfigureAwait(false);
            AppLogger.Info("Local LLM: modell kész (VRAM).");
            // Arming the timer here covers loads started while no model was loaded, when earlier
            // resets armed nothing.
            ResetIdleUnloadTimer();
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Local LLM model preload failed: " + ex.Message);
        }
        finally
        {
            lock (State.Gate)
            {
                if (State.ModelLoadTask is { IsCompleted: true })
                    State.ModelLoadTask = null;
            }
        }
    }

    private static async Task SwapServerAfterModelChangeAsync(AppConfig config)
    {
        try
        {
            // EnsureServerStarted stays blocked while this swap is in flight, so the router for
            // the new config is brought up directly here after the old one is unloaded and reset.
            await LocalLlmChatClient.UnloadModelAsync().ConfigureAwait(false);
            LocalLlmChatClient.ResetShared();

            lock (State.Gate)
                State.ServerStartTask = null;

            await LocalLlmChatClient.EnsureServerAsync(config, CancellationToken.None, preferLoaded: true).ConfigureAwait(false);
            AppLogger.Info("Local LLM: router kész modellváltás után (modell még nincs betöltve).");
            EnsureModelFilePrewarmStarted(config, force: true);
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Local LLM router swap after model change failed: " + ex.Message);
            // The rethrow makes a WaitForServerSwapAsync already waiting observe the failure. The
            // task then counts as not in flight, so later waits skip it and a later change can
            // start a new swap.
            throw;
        }
        finally
        {
            lock (State.Gate)
            {
                if (State.ServerSwapTask is { IsCompleted: true })
                    State.ServerSwapTask = null;
            }
        }
    }

    // Fájl → OS RAM cache. Nem tölti be a modellt a backendbe magától.
    private static async Task FilePrewarmAsync(AppConfig config)
    {
        // The id is read once at the start so the marker names the model whose file was read, even
        // if LocalModel changes meanwhile; a missing file and a failed read also set it, so
        // IsModelFilePrewarmReady does not stay false for that model.
        var modelId = config.Ai.LocalModel;
        try
        {
            var path = LocalLlmModelCatalog.GetModelPath(config);
            if (!File.Exists(path))
            {
                lock (State.Gate)
                    State.PrewarmCompletedModelId = modelId;
                return;
            }

            AppLogger.Info("Local LLM: modellfájl előmelegítése RAM-cache-be…");
            var sw = Stopwatch.StartNew();

            // FileShare.ReadWrite lets this open succeed while another handle reads or writes the
            // file, and SequentialScan tells the OS the file is read front to back.
            using var fs = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite,
                bufferSize: 1024 * 1024,
                options: FileOptions.Asynchronous | FileOptions.SequentialScan);

            var buffer = new byte[1024 * 1024];
            long bytes = 0;

            // The data is thrown away; reading every 1 MiB chunk only pulls the file into the OS
            // cache, and bytes is kept for the log, e.g. a 3 GiB file takes 3072 reads.
            while (true)
            {
                var read = await fs.ReadAsync(buffer, CancellationToken.None).ConfigureAwait(false);
                if (read <= 0)
                    break;
                bytes += read;
            }

            // Integer division truncates to whole megabytes, e.g. 2,621,440 bytes logs as 2 MB.
            AppLogger.Info($"Local LLM: modellfájl RAM-cache kész ({bytes / (1024 * 1024)} MB, {sw.ElapsedMilliseconds} ms).");

            lock (State.Gate)
                State.PrewarmCompletedModelId = modelId;
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Local LLM model file prewarm failed: " + ex.Message);

            lock (State.Gate)
                State.PrewarmCompletedModelId = modelId;
        }
        finally
        {
            lock (State.Gate)
            {
                if (State.ModelFilePrewarmTask is { IsCompleted: true })
                    State.ModelFilePrewarmTask = null;
            }
        }
    }

    private static async Task UnloadModelSafeAsync()
    {
        // The timer is disposed before the unload so none stays armed for a model being removed;
        // the finally forgets the load slot so the next refine starts a fresh load.
        ClearIdleUnloadTimer();

        try
        {
            await LocalLlmChatClient.UnloadModelAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Local LLM model unload failed: " + ex.Message);
        }
        finally
        {
            lock (State.Gate)
                State.ModelLoadTask = null;
        }
    }

}
