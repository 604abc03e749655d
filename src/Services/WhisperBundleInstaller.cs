namespace SELVILOR.App.Services;

/// <summary>
/// Installs whisper.cpp's command-line engine from the bundle beside the program
/// (<see cref="EngineBundle.DefaultRoot"/>/whisper) into the data root's engines/whisper folder,
/// where config.Engine.Asr.WhisperCli runs it. Nothing is downloaded: the bundle is part of the
/// release. A stamp of the bundle's build is written last, so an interrupted install is redone and a
/// newer bundle replaces the installed engine.
/// </summary>
internal static class WhisperBundleInstaller
{
    private const string EngineName = "whisper.cpp";
    private const string CliName = "whisper-cli.exe";
    private const string VulkanDllName = "ggml-vulkan.dll";
    private const string StampFileName = ".whisper-bundle-stamp";

    /// <summary>Earlier releases ran whisper.cpp's HTTP server instead of the command-line engine.</summary>
    private const string LegacyServerName = "whisper-server.exe";

    public static bool HasVulkanDll(string enginesDir)
        => File.Exists(Path.Combine(enginesDir, VulkanDllName));

    public static bool IsEngineReady(string enginesDir)
        => File.Exists(Path.Combine(enginesDir, CliName));

    /// <summary>
    /// The engine is missing, or the bundle holds another build than the one installed (or the
    /// install did not finish). Without a bundle an installed engine is kept.
    /// </summary>
    public static bool NeedsEngineInstall(string enginesDir)
    {
        if (!IsEngineReady(enginesDir))
            return true;

        var bundleStamp = ReadBundleStamp(EngineBundle.WhisperDir(EngineBundle.DefaultRoot));
        return bundleStamp is not null && bundleStamp != ReadInstalledStamp(enginesDir);
    }

    /// <summary>Copying from the bundle reports no byte progress.</summary>
    public static Task InstallAsync(string enginesDir, IProgress<long>? bytesProgress, CancellationToken ct)
        => Task.Run(() => Install(enginesDir, EngineBundle.WhisperDir(EngineBundle.DefaultRoot)), ct);

    public static void RemoveLegacyServerArtifacts(string enginesDir)
    {
        var path = Path.Combine(enginesDir, LegacyServerName);
        if (!File.Exists(path))
            return;

        try
        {
            File.Delete(path);
            AppLogger.Info("Removed legacy Whisper server: " + path);
        }
        catch (Exception ex)
        {
            AppLogger.Warn($"Could not remove {path}: {ex.Message}");
        }
    }

    private static void Install(string enginesDir, string bundleDir)
    {
        // Checked before anything is cleared, so a missing bundle leaves the installed engine.
        var stamp = ReadBundleStamp(bundleDir) ?? throw new EngineBundleMissingException(EngineName, bundleDir);

        Directory.CreateDirectory(enginesDir);
        File.Delete(Path.Combine(enginesDir, StampFileName));
        EngineBundle.ClearProgramFiles(enginesDir, CliName, EngineName);
        RemoveLegacyServerArtifacts(enginesDir);
        EngineBundle.CopyProgramFiles(bundleDir, enginesDir, CliName, _ => true);
        AppLocalVcRuntime.EnsureNextTo(enginesDir, AppLocalVcRuntime.DefaultSource);
        File.WriteAllText(Path.Combine(enginesDir, StampFileName), stamp);

        AppLogger.Info($"Whisper engine ready from bundle ({(HasVulkanDll(enginesDir) ? "Vulkan" : "CPU")})");
    }

    /// <summary>The bundle's whisper-cli.exe as size and write time, or null when the bundle has none.</summary>
    private static string? ReadBundleStamp(string bundleDir)
    {
        var exe = new FileInfo(Path.Combine(bundleDir, CliName));
        return exe.Exists ? $"{exe.Length}:{exe.LastWriteTimeUtc.Ticks}" : null;
    }

    private static string? ReadInstalledStamp(string enginesDir)
    {
        try
        {
            var path = Path.Combine(enginesDir, StampFileName);
            return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
        }
        catch (IOException)
        {
            return null;
        }
    }
}
