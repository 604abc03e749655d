/*
 * Checks whether the app's on-disk dependencies are present and downloads the missing ones: the
 * speech engine bundle, the speech model file and, when the user opted into local AI, the local
 * LLM engine and models. NeedsBootstrap and IsReady only inspect the disk. RunBootstrapAsync
 * builds a plan, checks free disk space, registers each planned step with
 * BootstrapDownloadProgress, runs the steps in a fixed order and then re-checks IsReady.
 * RunSelectedLocalModelBootstrapAsync does the same for just the selected local model and its
 * engine. Failures return false and leave a message in the static LastError, which each run clears
 * at its start.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SELVILOR.App.Config;

namespace SELVILOR.App.Services;

public static class DependencyBootstrap
{
    /// <summary>
    /// A relative path that AppPaths.Resolve turns into a full directory at each use.
    /// </summary>
    private const string WhisperEnginesSubdir = "./engines/whisper";

    /// <summary>
    /// Shared by both bootstrap runs; it stays null after a successful run.
    /// </summary>
    public static string? LastError { get; set; }

    private static string WhisperModelFileName => "ggml-large-v3-turbo-q8_0.bin";

    /// <summary>
    /// The relative path ends in the same file name as WhisperModelFileName, so the download lands
    /// where IsReady looks for it.
    /// </summary>
    private static string WhisperModelUrl(AppConfig config) => config.Engine.ModelUrl("ggerganov/whisper.cpp/resolve/main/ggml-large-v3-turbo-q8_0.bin");

    /// <summary>
    /// Even when IsReady passes, an engine install flagged by WhisperBundleInstaller still forces a
    /// bootstrap.
    /// </summary>
    public static bool NeedsBootstrap(AppConfig config)
    {
        if (!IsReady(config))
            return true;

        var whisperEnginesDir = AppPaths.Resolve(WhisperEnginesSubdir);
        if (WhisperBundleInstaller.NeedsEngineInstall(whisperEnginesDir))
        {
            AppLogger.Info("Bootstrap needed: the Whisper engine is replaced from the installer's bundle");
            return true;
        }

        return false;
    }

    public static bool IsReady(AppConfig config)
    {
        var whisperEnginesDir = AppPaths.Resolve(WhisperEnginesSubdir);
        // Besides returning the path, ResolveWhisperModelPath writes the model id into config when
        // the file is valid.
        var modelPath = ResolveWhisperModelPath(config);

        var whisperEngineOk = WhisperBundleInstaller.IsEngineReady(whisperEnginesDir);
        var whisperOk = modelPath is not null;
        // The local LLM only counts when the user opted in; otherwise localLlmOk is true and a
        // cloud-only install can be ready.
        var localLlmOk = !RequiresLocalLlmBootstrap(config) ||
                         (LocalLlmBootstrap.IsEngineReady() && LocalLlmBootstrap.AreAllModelsReady());

        if (!whisperEngineOk || !whisperOk || !localLlmOk)
        {
            AppLogger.Info($"Bootstrap needed: whisper_engine={whisperEngineOk} whisper_model={whisperOk} " +
                           $"local_llm={localLlmOk} opt_in={config.Ai.LocalLlmOptIn} ({modelPath ?? "no-whisper"})");
        }
        else
        {
            AppLogger.Info("Bootstrap skipped — whisper OK" +
                           (RequiresLocalLlmBootstrap(config) ? " + local LLM OK" : " (cloud-only)"));
        }

        return whisperEngineOk && whisperOk && localLlmOk;
    }

    /// <summary>
    /// LocalLlmOptIn is nullable, so only an explicit true opts in, and both null and false mean
    /// cloud-only.
    /// </summary>
    internal static bool RequiresLocalLlmBootstrap(AppConfig config) => config.Ai.LocalLlmOptIn == true;

    public static string? ResolveWhisperModelPath(AppConfig config)
    {
        var expected = Path.Combine(AppPaths.Models, WhisperModelFileName);
        if (!IsValidWhisperModelFile(expected))
        {
            return null;
        }

        // This side effect runs only for a valid file, leaving Asr.Model unchanged when the file
        // is missing.
        config.Engine.Asr.Model = "large-v3-turbo-q8_0";
        return expected;
    }

    /// <summary>
    /// A file counts as valid when it exists and is at least 700,000,000 bytes long; a shorter
    /// partial download is treated as absent, and an error while reading its length gives false.
    /// </summary>
    private static bool IsValidWhisperModelFile(string path)
    {
        if (!File.Exists(path))
            return false;
        try
        {
            var info = new FileInfo(path);
            return info.Length >= 700_000_000L;
        }
        catch
        {
            return false;
        }
    }

    public static async Task<bool> RunBootstrapAsync(
        AppConfig config,
        Action<BootstrapStatus> report,
        CancellationToken ct)
    {
        LastError = null;
        AppLogger.Info("Bootstrap: downloading dependencies to " + AppPaths.DataRoot);
        // The folders are created before cleanup, the disk check and the downloads, which all
        // expect them to exist.
        Directory.CreateDirectory(AppPaths.DataRoot);
        Directory.CreateDirectory(AppPaths.Logs);

        var whisperEnginesDir = AppPaths.Resolve(WhisperEnginesSubdir);
        Directory.CreateDirectory(whisperEnginesDir);
        Directory.CreateDirectory(AppPaths.Models);
        Directory.CreateDirectory(AppPaths.Temp);

        // Cleanup runs before the plan is built, so models removed as corrupted show up as missing
        // and are downloaded again.
        LocalAiArtifactCleanup.TryRemoveLegacyArtifacts();
        TempArtifactCleanup.TryRemoveOldArtifacts();
        LocalLlmBootstrap.RemoveCorruptedModels();

        // The plan is computed once; the steps below follow its flags and do not re-check the
        // disk.
        var plan = ComputeFullBootstrapPlan(config);
        var requiredBytes = BootstrapDiskSpace.EstimateFullBootstrapBytes(plan);
        var diskError = TryCheckDiskSpace(requiredBytes);
        if (diskError != null)
        {
            LastError = diskError;
            // Integer division rounds down, so 1,500,000,000 bytes is logged as 1 GB.
            AppLogger.Warn($"Bootstrap blocked — insufficient disk space (need ~{requiredBytes / 1_000_000_000} GB)");
            return false;
        }

        var needWhisperEngine = plan.NeedsWhisperEngine;
        var whisperModelPath = Path.Combine(AppPaths.Models, WhisperModelFileName);
        var needWhisperModel = plan.NeedsWhisperModel;
        var needLlamaEngine = plan.NeedsLlamaEngine;
        var missingLlmModels = plan.MissingLlmModels;
        var needLlm = missingLlmModels.Count > 0;

        if (!RequiresLocalLlmBootstrap(config))
        {
            AppLogger.Info("Bootstrap: cloud-only install — skip local Gemma download");
        }
        else if (!needLlm)
        {
            AppLogger.Info("Bootstrap: local Gemma models OK — skip download");
        }
        else
        {
            AppLogger.Info("Bootstrap: missing local models: " +
                           string.Join(", ", missingLlmModels.Select(m => m.FileName)));
        }

        var progress = new BootstrapDownloadProgress(report);
        // With nothing to download it reports completion and returns IsReady's result rather than
        // a plain true.
        if (!needWhisperEngine && !needWhisperModel && !needLlamaEngine && !needLlm)
        {
            progress.ReportComplete();
            return IsReady(config);
        }

        // Every planned step is registered with the progress object before the first step runs.
        if (needWhisperEngine)
            progress.PlanWhisperEngine();
        if (needWhisperModel)
            progress.PlanWhisperModel();
        if (needLlamaEngine)
            progress.PlanLlamaEngine();
        foreach (var model in missingLlmModels)
            progress.PlanLlmModel(model);

        try
        {
            // The speech engine installs first because the llama step below reads its folder to
            // decide preferVulkan.
            if (needWhisperEngine)
            {
                await progress.RunStepAsync(
                    (bytesProgress, token) => WhisperBundleInstaller.InstallAsync(whisperEnginesDir, bytesProgress, token),
                    contentLength: null,
                    ct);
            }
            else
            {
                // When the engine is not reinstalled, only legacy server files are removed from
                // its folder.
                WhisperBundleInstaller.RemoveLegacyServerArtifacts(whisperEnginesDir);
            }

            if (needWhisperModel)
            {
                // The size is looked up before the step and passed as its contentLength; the
                // engine steps pass null instead.
                var modelSize = await ParallelFileDownloader.TryGetContentLengthAsync(WhisperModelUrl(config), ct);
                await progress.RunStepAsync(
                    async (bytesProgress, token) =>
                    {
                        await ParallelFileDownloader.DownloadAsync(WhisperModelUrl(config), whisperModelPath, bytesProgress, token);
                        // The model id is written only after the download finishes, so a failed
                        // download leaves it unchanged.
                        config.Engine.Asr.Model = "large-v3-turbo-q8_0";
                    },
                    modelSize,
                    ct);
                AppLogger.Info($"Bootstrap: whisper model saved ({new FileInfo(whisperModelPath).Length / 1_000_000} MB)");
            }

            if (needLlamaEngine)
            {
                // The llama engine prefers Vulkan when the speech engine bundle just installed or
                // already present ships the Vulkan DLL, keeping both engines on the same backend.
                var preferVulkan = WhisperBundleInstaller.HasVulkanDll(whisperEnginesDir);
                await progress.RunStepAsync(
                    (bytesProgress, token) => LlamaBundleInstaller.EnsureAsync(
                        LocalLlmBootstrap.EnginesDir,
                        preferVulkan,
                        bytesProgress,
                        token),
                    contentLength: null,
                    ct);
            }

            foreach (var model in missingLlmModels)
            {
                // Each missing model gets its own size lookup from its own download path.
                var size = await ParallelFileDownloader.TryGetContentLengthAsync(config.Engine.ModelUrl(model.DownloadPath), ct);
                await progress.RunStepAsync(
                    (bytesProgress, token) => LocalLlmBootstrap.EnsureModelByIdAsync(config, model.Id, bytesProgress, token),
                    size,
                    ct);
            }
        }
        catch (Exception ex)
        {
            // Any exception, cancellation included, stops the remaining steps and becomes a false
            // return with a mapped message instead of propagating.
            LastError = BootstrapDiskSpace.MapBootstrapException(ex, requiredBytes, AppPaths.DataRoot);
            AppLogger.Warn("Bootstrap failed: " + ex.Message);
            if (ex.InnerException is not null)
                AppLogger.Warn("Bootstrap inner: " + ex.InnerException.Message);
            return false;
        }

        if (!IsReady(config))
        {
            // The result is checked once more after all downloads; a generic message is set when a
            // step finished but the files still fail validation.
            LastError ??= "dependencies missing after download";
            return false;
        }

        progress.ReportComplete();
        return true;
    }

    /// <summary>
    /// True only for an opted-in user with AI on and the local backend; in that case a missing
    /// engine, a pending upgrade, a Vulkan mismatch or an unready selected model each require a
    /// download.
    /// </summary>
    public static bool NeedsSelectedLocalModel(AppConfig config)
    {
        if (config.Ai.LocalLlmOptIn != true)
            return false;
        if (!AiFeature.IsAnyAiEnabled(config) || !AiBackendMode.IsLocal(config))
            return false;
        if (!LocalLlmBootstrap.IsEngineReady())
            return true;
        if (LlamaBundleInstaller.NeedsEngineUpgrade(LocalLlmBootstrap.EnginesDir))
            return true;
        // A speech bundle with the Vulkan DLL next to a llama bundle without it means the llama
        // engine has to be reinstalled to match.
        if (WhisperBundleInstaller.HasVulkanDll(AppPaths.Resolve(WhisperEnginesSubdir)) &&
            !LlamaBundleInstaller.HasVulkanDll(LocalLlmBootstrap.EnginesDir))
            return true;
        return !LocalLlmBootstrap.IsModelReady(config);
    }

    public static async Task<bool> RunSelectedLocalModelBootstrapAsync(
        AppConfig config,
        Action<BootstrapStatus> report,
        CancellationToken ct)
    {
        LastError = null;
        Directory.CreateDirectory(AppPaths.Models);
        LocalLlmBootstrap.RemoveCorruptedModels();

        var plan = ComputeSelectedLocalModelPlan(config);
        var modelDef = plan.Model;
        var modelId = modelDef.Id;
        // With nothing to do it reports 100% in the LlmModel phase and returns true, skipping the
        // disk check.
        if (!plan.NeedsModel && !plan.NeedsLlamaEngine)
        {
            report(new BootstrapStatus(BootstrapPhase.LlmModel, 100, "bootstrap_downloading"));
            return true;
        }

        // The space estimate covers only what this plan needs, not a full bootstrap.
        var requiredBytes = BootstrapDiskSpace.EstimateSelectedLocalModelBytes(plan);
        var diskError = TryCheckDiskSpace(requiredBytes);
        if (diskError != null)
        {
            LastError = diskError;
            AppLogger.Warn($"Selected model bootstrap blocked — insufficient disk space (need ~{requiredBytes / 1_000_000_000} GB)");
            return false;
        }

        AppLogger.Info("Bootstrap: downloading selected local model " + modelDef.FileName);
        var whisperEnginesDir = AppPaths.Resolve(WhisperEnginesSubdir);
        var needLlamaEngine = plan.NeedsLlamaEngine;

        var progress = new BootstrapDownloadProgress(report);
        if (needLlamaEngine)
        {
            progress.PlanLlamaEngine();
        }
        if (plan.NeedsModel)
        {
            progress.PlanLlmModel(modelDef);
        }

        try
        {
            if (needLlamaEngine)
            {
                var preferVulkan = WhisperBundleInstaller.HasVulkanDll(whisperEnginesDir);
                await progress.RunStepAsync(
                    (bytesProgress, token) => LlamaBundleInstaller.EnsureAsync(
                        LocalLlmBootstrap.EnginesDir,
                        preferVulkan,
                        bytesProgress,
                        token),
                    contentLength: null,
                    ct);
            }

            if (plan.NeedsModel)
            {
                var size = await ParallelFileDownloader.TryGetContentLengthAsync(config.Engine.ModelUrl(modelDef.DownloadPath), ct);
                await progress.RunStepAsync(
                    (bytesProgress, token) => LocalLlmBootstrap.EnsureModelByIdAsync(config, modelId, bytesProgress, token),
                    size,
                    ct);
            }
        }
        catch (Exception ex)
        {
            LastError = BootstrapDiskSpace.MapBootstrapException(ex, requiredBytes, AppPaths.DataRoot);
            AppLogger.Warn("Selected local model download (" + modelDef.FileName + "): " + ex.Message);
            if (ex.InnerException is not null)
                AppLogger.Warn("Selected local model download inner: " + ex.InnerException.Message);
            return false;
        }

        // Success is confirmed through the catalog using the model id, not through the download
        // result.
        if (!LocalLlmModelCatalog.IsModelReady(modelId))
        {
            LastError ??= "model not ready after download: " + modelDef.FileName;
            return false;
        }

        progress.ReportComplete();
        return true;
    }

    private static BootstrapPlan ComputeFullBootstrapPlan(AppConfig config)
    {
        var whisperEnginesDir = AppPaths.Resolve(WhisperEnginesSubdir);
        var whisperModelPath = Path.Combine(AppPaths.Models, WhisperModelFileName);

        var needWhisperEngine = WhisperBundleInstaller.NeedsEngineInstall(whisperEnginesDir);
        // The existence test and the size test together mean that a missing or undersized model
        // file is downloaded again.
        var needWhisperModel = !File.Exists(whisperModelPath) || !IsValidWhisperModelFile(whisperModelPath);

        // Without opt-in, the LLM part of the plan is empty and the llama engine is not needed.
        var missingLlmModels = RequiresLocalLlmBootstrap(config)
            ? LocalLlmModelCatalog.GetMissingModels()
            : Array.Empty<LocalLlmModelDefinition>();

        // These are the same three engine conditions that NeedsSelectedLocalModel and
        // ComputeSelectedLocalModelPlan use.
        var needsLlamaEngine = RequiresLocalLlmBootstrap(config) &&
                               (!LocalLlmBootstrap.IsEngineReady() ||
                                LlamaBundleInstaller.NeedsEngineUpgrade(LocalLlmBootstrap.EnginesDir) ||
                                (WhisperBundleInstaller.HasVulkanDll(whisperEnginesDir) &&
                                 !LlamaBundleInstaller.HasVulkanDll(LocalLlmBootstrap.EnginesDir)));

        return new BootstrapPlan(needWhisperEngine, needWhisperModel, needsLlamaEngine, missingLlmModels);
    }

    internal static BootstrapPlan ComputeBootstrapPlan(AppConfig config) => ComputeFullBootstrapPlan(config);

    /// <summary>
    /// Unlike the full plan, this plan does not check the opt-in flag; it always plans for the
    /// selected model.
    /// </summary>
    private static SelectedLocalModelPlan ComputeSelectedLocalModelPlan(AppConfig config)
    {
        // The configured name is normalized first, so the lookup and the readiness check use the
        // catalog's id.
        var modelId = LocalLlmModelCatalog.NormalizeId(config.Ai.LocalModel);
        var modelDef = LocalLlmModelCatalog.GetDefinition(modelId);
        var whisperEnginesDir = AppPaths.Resolve(WhisperEnginesSubdir);

        var needLlamaEngine = !LocalLlmBootstrap.IsEngineReady() ||
                              LlamaBundleInstaller.NeedsEngineUpgrade(LocalLlmBootstrap.EnginesDir) ||
                              (WhisperBundleInstaller.HasVulkanDll(whisperEnginesDir) &&
                               !LlamaBundleInstaller.HasVulkanDll(LocalLlmBootstrap.EnginesDir));

        var needModel = !LocalLlmModelCatalog.IsModelReady(modelId);

        return new SelectedLocalModelPlan(needLlamaEngine, needModel, modelDef);
    }

    private static string? TryCheckDiskSpace(long requiredBytes)
    {
        // DataRoot is created first so the free-space check has an existing folder to query; a
        // null result means there is enough space.
        Directory.CreateDirectory(AppPaths.DataRoot);
        return BootstrapDiskSpace.TryBuildInsufficientSpaceMessage(requiredBytes, AppPaths.DataRoot);
    }
}
