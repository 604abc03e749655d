namespace SELVILOR.App;

/// <summary>
/// Appends timestamped lines to wf.log under <see cref="AppPaths.Logs"/>. Thread-safe within the
/// process; a line that cannot be written is dropped, so logging never throws.
/// </summary>
public static class AppLogger
{
    private const string LogFileName = "wf.log";
    private static readonly object Gate = new();
    private static readonly Encoding Utf8NoBom = new UTF8Encoding(false);

    public static string LogPath => Path.Combine(AppPaths.Logs, LogFileName);

    public static void Info(string message) => Write("INFO", message);

    public static void Warn(string message) => Write("WARN", message);

    public static void Error(string message) => Write("ERROR", message);

    private static void Write(string level, string message)
    {
        try
        {
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}";
            lock (Gate)
            {
                var path = LogPath;
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.AppendAllText(path, line, Utf8NoBom);
            }
        }
        catch
        {
            // The log is best effort; a full disk or a locked file must not break the caller.
        }
    }
}
