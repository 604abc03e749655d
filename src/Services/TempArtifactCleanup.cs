namespace SELVILOR.App.Services;

/// <summary>
/// Removes what cut-short work leaves behind: files in the temp folder (session recordings, engine
/// outputs, bench samples) and partial downloads beside the models, once untouched for a day. The
/// kept last recording and last result expire after the same 24 hours.
/// </summary>
internal static class TempArtifactCleanup
{
    public static readonly TimeSpan MaxAge = TimeSpan.FromHours(24);

    public static void TryRemoveOldArtifacts()
    {
        var cutoffUtc = DateTime.UtcNow - MaxAge;
        RemoveOlderThan(AppPaths.Temp, "*", cutoffUtc);
        RemoveOlderThan(AppPaths.Models, "*" + ParallelFileDownloader.PartialSuffix, cutoffUtc);
    }

    private static void RemoveOlderThan(string dir, string pattern, DateTime cutoffUtc)
    {
        try
        {
            if (!Directory.Exists(dir))
                return;

            foreach (var path in Directory.GetFiles(dir, pattern))
            {
                // Each file on its own, so one locked file does not keep the others.
                try
                {
                    if (File.GetLastWriteTimeUtc(path) < cutoffUtc)
                        File.Delete(path);
                }
                catch (Exception ex)
                {
                    AppLogger.Warn($"Could not remove {path}: {ex.Message}");
                }
            }
        }
        catch (Exception ex)
        {
            AppLogger.Warn($"Temp cleanup of {dir}: {ex.Message}");
        }
    }
}
