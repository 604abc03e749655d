/*
 * Deletes each file named in LocalLlmDefaults.LegacyModelFileNames from the models folder. Absent
 * files are skipped silently, and each removal or failure is logged, so one locked file does not
 * stop the rest.
 */
using SELVILOR.App.Config;

namespace SELVILOR.App.Services;

/// <summary>Régi, már nem használt helyi AI-modellfájlok takarítása.</summary>
internal static class LocalAiArtifactCleanup
{
    public static void TryRemoveLegacyArtifacts()
    {
        foreach (string fileName in LocalLlmDefaults.LegacyModelFileNames)
            TryDeleteFile(Path.Combine(AppPaths.Models, fileName));
    }

    private static void TryDeleteFile(string path)
    {
        if (!File.Exists(path)) return;

        try
        {
            File.Delete(path);
            AppLogger.Info("Removed legacy local AI model: " + path);
        }
        catch (Exception ex)
        {
            AppLogger.Warn($"Could not remove {path}: {ex.Message}");
        }
    }
}
