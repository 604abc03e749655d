/*
 * Keeps one processed session WAV, under fixed names in a folder, with a JSON file that holds its
 * recording time and duration, and hands it back only while it is at most 24 hours old. Keep moves
 * the session file into place, or deletes every trace when keeping is off. TryGet checks the pair
 * and deletes it when the metadata is unusable or the recording has expired, which is also how
 * RemoveIfExpired cleans up. The public methods use AppPaths.Temp, and the internal overloads take
 * the folder and the current time. One lock serializes the file work of Keep, TryGet and Delete.
 */
using System.IO;
using System.Text.Json;
using SELVILOR.App.Config;

namespace SELVILOR.App.Services;

/// <summary>
/// <see cref="AppPaths.Temp"/>-ban tárolt legutóbbi felvétel (24 óráig), opcionális kimenettel.
/// </summary>
internal static class LastRecordingStore
{
    /// <summary>
    /// Fixed names mean at most one recording is kept; each successful Keep replaces the previous
    /// one.
    /// </summary>
    internal const string WavFileName = "last-recording.wav";
    internal const string MetaFileName = "last-recording.json";

    /// <summary>A 24 óra — innentől a felvétel a takarítási ciklusban törlődik.</summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromHours(24);

    /// <summary>
    /// Shared by Keep, TryGet and Delete so a cleanup cannot delete the pair between another call's
    /// existence check and its move or read.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>
    /// A feldolgozott munkafelvételt — bekapcsolt megőrzésnél — a 24 órás pufferbe
    /// helyezi; kikapcsolt megőrzésnél minden nyoma törlődik.
    /// </summary>
    public static void Keep(string sessionWavPath, bool keepEnabled)
        => Keep(AppPaths.Temp, sessionWavPath, keepEnabled);

    /// <summary>
    /// A megtartott legutóbbi felvétel, ha a ≤ 24 órás puffer érvényes — különben
    /// törli. Hiányzó hossz esetén WAV-fejből számol.
    /// </summary>
    public static LastRecordingInfo? TryGet()
        => TryGet(AppPaths.Temp, DateTimeOffset.UtcNow);

    /// <summary>Megtartott felvétel törlése (megőrzés kikapcsolásakor).</summary>
    public static void Delete()
        => Delete(AppPaths.Temp);

    /// <summary>Lejárt puffer takarítása (hívó: a session takarító ciklusa).</summary>
    public static void RemoveIfExpired()
        => TryGet();

    // A tényleges logika paraméterezve a mappával — prod a Temp-ot használja, a
    // tesztek izolált temp mappát.
    internal static void Keep(string dir, string sessionWavPath, bool keepEnabled)
    {
        // An empty path or a missing session file returns before the lock and leaves any kept
        // recording untouched, even when keeping is disabled.
        if (string.IsNullOrEmpty(sessionWavPath) || !File.Exists(sessionWavPath)) return;

        lock (Gate)
        {
            if (!keepEnabled)
            {
                // With keeping off, both the new session file and any earlier kept pair are
                // removed.
                TryDeleteFile(sessionWavPath);
                DeleteCore(dir);
                return;
            }

            string dest = Path.Combine(dir, WavFileName);
            // Full paths are compared ignoring case, so a relative or differently cased path to
            // the kept file still counts as the same file.
            if (string.Equals(Path.GetFullPath(sessionWavPath),
                              Path.GetFullPath(dest), StringComparison.OrdinalIgnoreCase))
                return; // már a megtartott darab

            try
            {
                Directory.CreateDirectory(dir);
                // Time and duration are read before the move, while the file is still at the
                // session path; the last-write time is treated as UTC.
                var recordedAt = new DateTimeOffset(File.GetLastWriteTimeUtc(sessionWavPath), TimeSpan.Zero);
                double duration = WavDuration.Seconds(sessionWavPath);
                File.Move(sessionWavPath, dest, overwrite: true);
                // The metadata is written after the move. If this fails, the catch deletes the
                // moved WAV too, so no WAV is left without metadata.
                File.WriteAllText(Path.Combine(dir, MetaFileName),
                    JsonSerializer.Serialize(new MetaDto
                    {
                        RecordedAtUtc = recordedAt,
                        DurationSeconds = duration,
                    }));
                AppLogger.Info($"Last recording kept ({duration:0.0} s)");
            }
            catch (Exception ex)
            {
                AppLogger.Warn("Last recording could not be kept: " + ex.Message);
                // Any failure leaves nothing behind: the session file and the kept pair are both
                // deleted.
                TryDeleteFile(sessionWavPath);
                DeleteCore(dir);
            }
        }
    }

    internal static LastRecordingInfo? TryGet(string dir, DateTimeOffset nowUtc)
    {
        lock (Gate)
        {
            string wav = Path.Combine(dir, WavFileName);
            string meta = Path.Combine(dir, MetaFileName);

            // A metadata file without its WAV is an orphan and is removed.
            if (!File.Exists(wav)) { TryDeleteFile(meta); return null; }

            MetaDto? m = ReadMeta(meta);
            // Covers a missing or unparsable metadata file and one without a timestamp, because
            // ReadMeta returns null for the first two.
            if (m?.RecordedAtUtc is not { } at)
            {
                // metaadat nélkül nincs időablak — takarítás
                DeleteCore(dir);
                AppLogger.Warn("Last recording without metadata - discarded");
                return null;
            }

            // Example: recorded at 10:00 UTC and checked at 10:30 the next day gives 24.5 h, which
            // is more than 24 h, so the pair is deleted. Exactly 24 h still counts as valid.
            if (nowUtc - at > MaxAge)
            {
                DeleteCore(dir);
                AppLogger.Info("Last recording expired (24 h) - deleted");
                return null;
            }

            // A stored duration of zero or less, including the default 0 when the field is absent,
            // is recomputed from the WAV header.
            double seconds = m.DurationSeconds > 0 ? m.DurationSeconds : WavDuration.Seconds(wav);
            return new LastRecordingInfo(wav, at, seconds);
        }
    }

    internal static void Delete(string dir)
    {
        lock (Gate) DeleteCore(dir);
    }

    private static void DeleteCore(string dir)
    {
        string wav = Path.Combine(dir, WavFileName);
        // Logs only when there really was a WAV to delete, so calls on an empty folder stay quiet.
        bool hadWav = File.Exists(wav);
        TryDeleteFile(wav);
        TryDeleteFile(Path.Combine(dir, MetaFileName));
        if (hadWav) AppLogger.Info("Last recording deleted");
    }

    private static MetaDto? ReadMeta(string path)
    {
        try
        {
            // Any read or JSON error yields null, which TryGet treats like missing metadata.
            return File.Exists(path) ? JsonSerializer.Deserialize<MetaDto>(File.ReadAllText(path)) : null;
        }
        catch
        {
            return null;
        }
    }

    private static void TryDeleteFile(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception ex) { AppLogger.Warn($"Could not delete {Path.GetFileName(path)}: {ex.Message}"); }
    }

    private sealed class MetaDto
    {
        /// <summary>
        /// Snake_case JSON names; the DTO is used only for this metadata file.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("recorded_at_utc")]
        public DateTimeOffset? RecordedAtUtc { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("duration_seconds")]
        public double DurationSeconds { get; set; }
    }
}
