namespace SELVILOR.App.Config;

/// <summary>
/// Moves the user's data from the previous data root to a newly chosen one, file by file, so the
/// move also works across drives.
/// </summary>
internal static class DataRootMigration
{
    /// <summary>
    /// Files that already exist under the new root are kept and their old copies left in place;
    /// folders emptied by the move are removed. Returns true when everything was moved. Never
    /// throws.
    /// </summary>
    public static bool TryMoveUserData(string oldRoot, string newRoot)
    {
        try
        {
            if (!Directory.Exists(oldRoot))
                return true;

            var skipped = 0;
            MoveContents(Path.GetFullPath(oldRoot), Path.GetFullPath(newRoot), Path.GetFullPath(newRoot), ref skipped);
            TryDeleteIfEmpty(oldRoot);
            AppLogger.Info(skipped == 0
                ? $"Data moved: {oldRoot} -> {newRoot}"
                : $"Data moved: {oldRoot} -> {newRoot} ({skipped} file(s) left in the old folder)");
            return skipped == 0;
        }
        catch (Exception ex)
        {
            AppLogger.Warn($"Data move {oldRoot} -> {newRoot} failed: {ex.Message}");
            return false;
        }
    }

    private static void MoveContents(string source, string target, string newRoot, ref int skipped)
    {
        Directory.CreateDirectory(target);
        foreach (var file in Directory.GetFiles(source))
        {
            var dest = Path.Combine(target, Path.GetFileName(file));
            try
            {
                if (File.Exists(dest))
                    skipped++;
                else
                    File.Move(file, dest);
            }
            catch (Exception ex)
            {
                skipped++;
                AppLogger.Warn($"Data move: {file} stays: {ex.Message}");
            }
        }

        foreach (var dir in Directory.GetDirectories(source))
        {
            // The new root may lie inside the old one: it, and any folder holding it, is the
            // destination, not data to move.
            if (Contains(dir, newRoot))
                continue;
            MoveContents(dir, Path.Combine(target, Path.GetFileName(dir)), newRoot, ref skipped);
            TryDeleteIfEmpty(dir);
        }
    }

    private static bool Contains(string dir, string path)
    {
        var d = dir.TrimEnd(Path.DirectorySeparatorChar);
        var p = path.TrimEnd(Path.DirectorySeparatorChar);
        return string.Equals(d, p, StringComparison.OrdinalIgnoreCase)
               || p.StartsWith(d + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    private static void TryDeleteIfEmpty(string dir)
    {
        try
        {
            if (!Directory.EnumerateFileSystemEntries(dir).Any())
                Directory.Delete(dir);
        }
        catch
        {
            // A folder that stays behind does no harm.
        }
    }
}
