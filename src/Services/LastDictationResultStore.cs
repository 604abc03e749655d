using System.IO;
using System.Text.Json;
using SELVILOR.App.Config;

namespace SELVILOR.App.Services;

/// <summary>
/// Keeps the last dictation result in <see cref="AppPaths.Temp"/>, beside the last recording, for
/// 24 hours from the dictation: re-paste and the result panel read it. One result only; each save
/// replaces it.
/// </summary>
internal static class LastDictationResultStore
{
    internal const string FileName = "last-result.json";

    /// <summary>The same 24 hours as the last recording; a result exactly that old is still kept.</summary>
    public static readonly TimeSpan MaxAge = LastRecordingStore.MaxAge;

    /// <summary>One write at a time, so two saves never interleave in the file.</summary>
    private static readonly SemaphoreSlim WriteGate = new(1, 1);

    /// <summary>
    /// Saves a snapshot of the result as it is at the call. A failed write is logged and not thrown:
    /// the text has been delivered already, and the panel calls this without awaiting it.
    /// </summary>
    public static Task SaveAsync(LastDictationResult result, CancellationToken ct = default)
        => SaveAsync(AppPaths.Temp, result, ct);

    /// <summary>The kept result, or null when there is none, it cannot be read, or it has expired (then it is deleted).</summary>
    public static LastDictationResult? TryLoad()
        => TryLoad(AppPaths.Temp, DateTimeOffset.UtcNow);

    /// <summary>True when a kept, unexpired result has some text.</summary>
    public static bool HasContent()
        => !string.IsNullOrWhiteSpace(TryLoad()?.Text);

    /// <summary>Deletes the kept result once it has expired (AppHost's hourly idle check).</summary>
    public static void RemoveIfExpired()
        => TryLoad();

    // The folder and the clock are parameters so that tests use their own.
    internal static async Task SaveAsync(string dir, LastDictationResult result, CancellationToken ct)
    {
        var json = JsonSerializer.Serialize(result);
        await WriteGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await Task.Run(() => WriteAtomically(dir, json)).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Last result could not be saved: " + ex.Message);
        }
        finally
        {
            WriteGate.Release();
        }
    }

    internal static LastDictationResult? TryLoad(string dir, DateTimeOffset nowUtc)
    {
        var path = Path.Combine(dir, FileName);
        if (!File.Exists(path))
            return null;

        LastDictationResult? result;
        try
        {
            result = JsonSerializer.Deserialize<LastDictationResult>(File.ReadAllText(path));
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Last result unreadable - discarded: " + ex.Message);
            result = null;
        }

        if (result is null)
        {
            TryDelete(path);
            return null;
        }

        if (nowUtc - result.CreatedAtUtc > MaxAge)
        {
            TryDelete(path);
            AppLogger.Info("Last result expired (24 h) - deleted");
            return null;
        }

        return result;
    }

    /// <summary>Written beside the file and moved over it, so a reader never sees half a file.</summary>
    private static void WriteAtomically(string dir, string json)
    {
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, FileName);
        var temp = path + ".tmp";
        File.WriteAllText(temp, json);
        File.Move(temp, path, overwrite: true);
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception ex) { AppLogger.Warn($"Could not delete {Path.GetFileName(path)}: {ex.Message}"); }
    }
}
