namespace SELVILOR.App.Services;

/// <summary>
/// The ids of support replies the user has confirmed with OK, one per line in the user data
/// folder, so each reply is shown once.
/// </summary>
internal static class SupportInboxState
{
    private static readonly object Gate = new();

    private static string FilePath => Path.Combine(AppPaths.UserData, "support-inbox-read.txt");

    /// <summary>Empty when nothing is stored or the file cannot be read.</summary>
    public static HashSet<string> LoadAcknowledged()
    {
        lock (Gate)
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    return new HashSet<string>(
                        File.ReadAllLines(FilePath).Select(l => l.Trim()).Where(l => l.Length > 0),
                        StringComparer.Ordinal);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                AppLogger.Warn("Support inbox state unreadable: " + ex.Message);
            }

            return new HashSet<string>(StringComparer.Ordinal);
        }
    }

    /// <summary>Adds the id once; a failed write is only logged, so the reply shows again later.</summary>
    public static void MarkAcknowledged(string id)
    {
        lock (Gate)
        {
            if (LoadAcknowledged().Contains(id))
                return;
            try
            {
                Directory.CreateDirectory(AppPaths.UserData);
                File.AppendAllText(FilePath, id + Environment.NewLine);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                AppLogger.Warn("Saving the support inbox state failed: " + ex.Message);
            }
        }
    }
}
