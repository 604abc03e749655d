namespace SELVILOR.App.Services;

/// <summary>
/// The e-mail address the user last sent a support request with, kept in the user data folder so
/// the support form is filled in next time.
/// </summary>
internal static class SupportContact
{
    private static string FilePath => Path.Combine(AppPaths.UserData, "support-contact.txt");

    /// <summary>Null when none is stored or the file cannot be read.</summary>
    public static string? LoadEmail()
    {
        try
        {
            if (!File.Exists(FilePath))
                return null;
            var email = File.ReadAllText(FilePath).Trim();
            return email.Length == 0 ? null : email;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLogger.Warn("Support contact unreadable: " + ex.Message);
            return null;
        }
    }

    /// <summary>Best effort: a failed write is only logged.</summary>
    public static void SaveEmail(string email)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.UserData);
            File.WriteAllText(FilePath, email.Trim());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLogger.Warn("Saving the support contact failed: " + ex.Message);
        }
    }
}
