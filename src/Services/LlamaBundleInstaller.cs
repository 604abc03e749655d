namespace SELVILOR.App.Services;

/// <summary>
/// llama.cpp szerver kötegelt telepítése az app adatmappájába. A build-GITIGNORED
/// <c>bin/engines/llama/</c> kötegből (tartalom, bemásolva futásidőben) —
/// futásidejű bináris-letöltés NINCS, a kötegelt csomag a kiadás része.
/// </summary>
public static class LlamaBundleInstaller
{
    private const string ServerImplDllName = "llama-server-impl.dll";
    /// <summary>
    /// Size floors so a truncated or placeholder file is not taken as a working engine.
    /// </summary>
    private const long LegacyMonolithicServerMinBytes = 100_000;
    private const long ServerImplMinBytes = 1_000_000;
    private const string VulkanDllName = "ggml-vulkan.dll";

    public static bool HasVulkanDll(string enginesDir)
        => File.Exists(Path.Combine(enginesDir, VulkanDllName));

    public static bool IsEngineReady(string enginesDir)
        => IsEngineReady(enginesDir, "b9444");

    public static bool IsEngineReady(string enginesDir, string releaseTag)
    {
        if (!HasValidServerBinaries(enginesDir))
            return false;

        // Ready requires both valid binaries and a tag file matching the expected release exactly;
        // a missing tag means not ready.
        return string.Equals(ReadInstalledReleaseTag(enginesDir), releaseTag, StringComparison.Ordinal);
    }

    private static bool HasValidServerBinaries(string enginesDir)
    {
        string exePath = Path.Combine(enginesDir, "llama-server.exe");
        if (!File.Exists(exePath))
            return false;

        string implPath = Path.Combine(enginesDir, ServerImplDllName);

        if (File.Exists(implPath))
        {
            try
            {
                return new FileInfo(implPath).Length >= ServerImplMinBytes;
            }
            catch
            {
                return false;
            }
        }

        // Pre-split bundles placed this logic monolithically inside llama-server.exe.
        try
        {
            // With no impl DLL, the exe itself must exceed the legacy size floor.
            return new FileInfo(exePath).Length > LegacyMonolithicServerMinBytes;
        }
        catch
        {
            return false;
        }
    }

    public static bool NeedsEngineUpgrade(string enginesDir)
    {
        string exePath = Path.Combine(enginesDir, "llama-server.exe");
        // No exe means a fresh install rather than an upgrade.
        if (!File.Exists(exePath))
            return false;

        return !IsEngineReady(enginesDir);
    }

    /// <summary>
    /// bytesProgress is not passed on; copying from the bundle reports no progress.
    /// </summary>
    public static Task EnsureAsync(
        string enginesDir,
        bool preferVulkan,
        IProgress<long>? bytesProgress = null,
        CancellationToken ct = default)
        => EnsureAsync(enginesDir, EngineBundle.DefaultRoot, preferVulkan, ct);

    internal static Task EnsureAsync(
        string enginesDir,
        string bundleRoot,
        bool preferVulkan,
        CancellationToken ct = default,
        string? vcRuntimeDir = null)
        => Task.Run(() =>
        {
            EnsureFromBundle(enginesDir, bundleRoot, releaseTag: "b9444", preferVulkan);
            // The VC runtime is placed next to the engine after every install run.
            AppLocalVcRuntime.EnsureNextTo(
                enginesDir,
                vcRuntimeDir ?? AppLocalVcRuntime.DefaultSource);
        }, ct);

    /// <summary>
    /// A motort a kötegelt csomagból telepítjük: a szerver-exe + a logikát hordozó
    /// llama-server-impl.dll az <c>engines/llama</c> gyökerébe kerül.
    /// Vulkan-kérésnél a ggml-vulkan.dll nélküli kötegből nem telepítünk
    /// Vulkan-fajtát — helyette CPU-fajtát adunk, mert a CPU-fajta mindig működik.
    /// </summary>
    private static void EnsureFromBundle(string enginesDir, string bundleRoot, string releaseTag, bool preferVulkan)
    {
        Directory.CreateDirectory(enginesDir);

        // A ready engine is reinstalled only when Vulkan is requested and the installed build
        // lacks the Vulkan DLL.
        if (IsEngineReady(enginesDir, releaseTag))
        {
            // A kész motor marad, kivéve ha Vulkant kérünk, de a telepített
            // fajtából hiányzik a ggml-vulkan.dll.
            if (HasVulkanDll(enginesDir) || !preferVulkan)
                return;
        }

        string bundleLlama = EngineBundle.LlamaDir(bundleRoot);
        // Checked before the current install is cleared, so a missing bundle leaves the existing
        // engine intact.
        if (!HasValidServerBinaries(bundleLlama))
            throw new EngineBundleMissingException("llama.cpp", bundleLlama);

        bool withVulkan = preferVulkan && HasVulkanDll(bundleLlama);
        if (preferVulkan && !withVulkan)
            AppLogger.Warn("Llama: the bundle has no ggml-vulkan.dll — installing the CPU build");

        // A kiadási címke törlése: ha a telepítés félbeszakad, a mappa nem
        // számít késznek, és a következő alkalommal újratelepül.
        File.Delete(Path.Combine(enginesDir, ".llama-release-tag"));

        // A régi programfájlok törlése, majd a köteg bemásolása
        // (a Vulkan-DLL csak Vulkan-fajtánál).
        EngineBundle.ClearProgramFiles(enginesDir, "llama-server.exe", "llama.cpp");
        // The Vulkan DLL is skipped for a CPU build, so HasVulkanDll afterwards reports the build
        // actually installed.
        EngineBundle.CopyProgramFiles(bundleLlama, enginesDir, "llama-server.exe",
            name => withVulkan || !string.Equals(name, VulkanDllName, StringComparison.OrdinalIgnoreCase));

        // The tag is written last; ReadInstalledReleaseTag then serves as a completion marker.
        WriteInstalledReleaseTag(enginesDir, releaseTag);
        // Re-verifies the result; a failed tag write also ends up here as an install failure.
        if (!IsEngineReady(enginesDir, releaseTag))
            throw new InvalidOperationException("llama-server install failed.");

        AppLogger.Info($"Llama.cpp engine ready from bundle ({(withVulkan ? "Vulkan" : "CPU")}, {releaseTag})");
    }

    private static string? ReadInstalledReleaseTag(string enginesDir)
    {
        string tagPath = Path.Combine(enginesDir, ".llama-release-tag");
        if (!File.Exists(tagPath))
            return null;

        try
        {
            return File.ReadAllText(tagPath).Trim();
        }
        catch
        {
            return null;
        }
    }

    private static void WriteInstalledReleaseTag(string enginesDir, string releaseTag)
    {
        try
        {
            Directory.CreateDirectory(enginesDir);
            File.WriteAllText(Path.Combine(enginesDir, ".llama-release-tag"), releaseTag);
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Could not write llama release tag: " + ex.Message);
        }
    }
}
