/*
 * Prepares local LLM use. It creates the models, engine and temp folders, removes legacy model
 * files, installs the llama.cpp engine from the bundle when it is not ready or lacks a wanted
 * Vulkan build, and then downloads the configured GGUF model if the catalog does not report it
 * ready. Vulkan is preferred when the effective ASR backend is Vulkan or the whisper engine folder
 * already holds its Vulkan DLL. A model file smaller than its definition's MinBytes counts as
 * incomplete and is deleted before downloading.
 */
using SELVILOR.App.Config;

namespace SELVILOR.App.Services;

/// <summary>
/// Helyi LLM motor + modellek előkészítése az app adatkönyvtárában. A motor a
/// build-GITIGNORED <c>bin/engines/llama/</c> kötegből települ (commitolt binárisok
/// NINCSENEK, a llama.cpp szervere a kiadási csomag tartalma); a GGUF-ok a
/// katalógusból on-demand letöltődnek.
/// </summary>
public static class LocalLlmBootstrap
{
    public static string EnginesDir => AppPaths.Resolve("./engines/llama");

    public static string ModelPath(AppConfig config) => LocalLlmModelCatalog.GetModelPath(config);

    public static bool IsEngineReady() => LlamaBundleInstaller.IsEngineReady(EnginesDir);

    public static bool IsModelReady(AppConfig config) => LocalLlmModelCatalog.IsModelReady(config);

    public static bool AreAllModelsReady() => LocalLlmModelCatalog.AreAllModelsReady();

    /// <summary>
    /// Vulkan-motort kérünk, ha a beszédfelismerés tényleges backendje Vulkan.
    /// </summary>
    public static bool PreferVulkanEngine(AppConfig config)
        => AsrBackendResolver.EffectiveBackend(config) == "vulkan";

    /// <summary>Motor + a beállított modell biztosítása. Első induláskor húz le mindent; ezután csak HTTP-kiszolgálás.</summary>
    public static async Task EnsureReadyAsync(
        AppConfig config,
        IProgress<long>? bytesProgress = null,
        CancellationToken ct = default)
    {
        Directory.CreateDirectory(AppPaths.Models);
        Directory.CreateDirectory(EnginesDir);
        Directory.CreateDirectory(AppPaths.Temp);
        // Same legacy list as LocalAiArtifactCleanup, so these files are gone before any new model
        // is fetched.
        RemoveLegacyModelFiles();

        // Vulkan-fajta, ha az ASR Vulkant használ, vagy a whisper-motor
        // Vulkan-fajtája már telepítve van.
        bool preferVulkan = PreferVulkanEngine(config)
            || WhisperBundleInstaller.HasVulkanDll(AppPaths.Resolve("./engines/whisper"));
        if (!IsEngineReady())
        {
            await LlamaBundleInstaller.EnsureAsync(EnginesDir, preferVulkan, bytesProgress, ct);
        }
        else if (preferVulkan && !LlamaBundleInstaller.HasVulkanDll(EnginesDir))
        {
            // A ready CPU engine is reinstalled when Vulkan is now preferred; the installer copies
            // the Vulkan DLL only when the bundle has one.
            await LlamaBundleInstaller.EnsureAsync(EnginesDir, preferVulkan: true, bytesProgress, ct);
        }
        else if (LlamaBundleInstaller.NeedsEngineUpgrade(EnginesDir))
        {
            // Új motorverzió a kötegben — frissítés a kért fajtával.
            await LlamaBundleInstaller.EnsureAsync(EnginesDir, preferVulkan, bytesProgress, ct);
        }

        // The normalized id is used for the readiness check and the download, so both refer to the
        // same catalog entry.
        string modelId = LocalLlmModelCatalog.NormalizeId(config.Ai.LocalModel);
        if (!LocalLlmModelCatalog.IsModelReady(modelId))
            await EnsureModelAsync(config, modelId, bytesProgress, ct);
    }

    public static Task EnsureModelByIdAsync(
        AppConfig config,
        string modelId,
        IProgress<long>? bytesProgress = null,
        CancellationToken ct = default)
        => EnsureModelAsync(config, LocalLlmModelCatalog.NormalizeId(modelId), bytesProgress, ct);

    private static async Task EnsureModelAsync(
        AppConfig config,
        string modelId,
        IProgress<long>? bytesProgress,
        CancellationToken ct)
    {
        LocalLlmModelDefinition def = LocalLlmModelCatalog.GetDefinition(modelId);
        string path = LocalLlmModelCatalog.GetModelPath(modelId);

        // Checked again here because EnsureModelByIdAsync reaches this method without the caller's
        // check.
        if (LocalLlmModelCatalog.IsModelReady(modelId)) return;

        // Only a file below MinBytes is removed; a larger existing file is left for the
        // downloader.
        TryDeleteIncompleteModel(path, def.MinBytes);

        AppLogger.Info("Local LLM: downloading " + def.FileName + "…");
        // The URL comes from the engine configuration combined with the definition's download
        // path.
        await DownloadModelAsync(config.Engine.ModelUrl(def.DownloadPath), path, bytesProgress, ct).ConfigureAwait(false);

        // Readiness is rechecked after the download, so a truncated result raises an error instead
        // of counting as ready.
        if (!LocalLlmModelCatalog.IsModelReady(modelId))
            throw new InvalidOperationException("Local LLM model download failed: " + def.FileName);

        AppLogger.Info(
            $"Local LLM model ready: {def.FileName} ({new FileInfo(path).Length / 1_000_000} MB)");
    }

    /// <summary>Hiányos GGUF-ok törlése, hogy a következő letöltés elölről kezdje őket.</summary>
    public static void RemoveCorruptedModels()
    {
        // Applies the MinBytes rule to every catalog model, whether or not it is configured.
        foreach (var def in LocalLlmModelCatalog.AllModels)
            TryDeleteIncompleteModel(LocalLlmModelCatalog.GetModelPath(def.Id), def.MinBytes);
    }

    private static void TryDeleteIncompleteModel(string path, long minBytes)
    {
        if (!File.Exists(path)) return;
        try
        {
            // Read or delete errors are swallowed; the file is left in place.
            if (new FileInfo(path).Length < minBytes)
            {
                File.Delete(path);
                AppLogger.Info("Removed incomplete local LLM model: " + Path.GetFileName(path));
            }
        }
        catch { /* hibás/zárolt fájl — a letöltés felülírja */ }
    }

    private static void RemoveLegacyModelFiles()
    {
        foreach (string fileName in LocalLlmDefaults.LegacyModelFileNames)
        {
            string path = Path.Combine(AppPaths.Models, fileName);
            if (!File.Exists(path)) continue;

            try
            {
                File.Delete(path);
                AppLogger.Info("Removed legacy local LLM model: " + fileName);
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"Could not remove legacy model {fileName}: {ex.Message}");
            }
        }
    }

    private static async Task DownloadModelAsync(
        string url,
        string destination,
        IProgress<long>? bytesProgress,
        CancellationToken ct)
    {
        // The size is probed first so that progress is forwarded only when the server reports a
        // length.
        long? total = await ParallelFileDownloader
            .TryGetContentLengthAsync(url, ct)
            .ConfigureAwait(false);

        var progress = bytesProgress is null
            ? null
            : new Progress<long>(bytes =>
            {
                // When the length is unknown or zero, the caller gets no byte progress at all.
                if (total is > 0)
                    bytesProgress.Report(bytes);
            });

        await ParallelFileDownloader
            .DownloadAsync(url, destination, progress, ct)
            .ConfigureAwait(false);
    }
}
