namespace SELVILOR.App.Config;

/// <summary>
/// The data-root choice: the default per-user folder, the folder the user picked (kept by
/// <see cref="Store"/>, outside any data root), and the checks the data-folder picker shows.
/// </summary>
public static class DataRootSettings
{
    /// <summary>
    /// Folder added under a picked folder, so each Windows account keeps its data apart
    /// ("data_folder_effective_custom").
    /// </summary>
    private static string AccountSubfolder => Path.Combine(AppBranding.Name + "-Data", Environment.UserName);

    /// <summary>
    /// Where the chosen root is kept. Tests swap in their own store (e.g. a PointerFileStore with a
    /// temp pointer file) to point the data root at a temp folder.
    /// </summary>
    internal static IDataRootStore Store { get; set; } = new PointerFileStore(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppBranding.Name, "data-root.txt"));

    /// <summary>%LOCALAPPDATA%\GarriRa-Data, the folder the error texts name for the logs.</summary>
    public static string GetDefaultRoot()
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppBranding.Name + "-Data");

    public static bool IsDefaultRoot(string path)
        => string.Equals(Normalize(path), Normalize(GetDefaultRoot()), StringComparison.OrdinalIgnoreCase);

    /// <summary>The folder data really goes to: the default root itself, or the account subfolder of a picked folder.</summary>
    public static string ResolveEffectiveRoot(string chosenRoot)
    {
        var full = Normalize(chosenRoot);
        if (IsDefaultRoot(full))
            return full;
        // Picking the effective folder itself must not nest another account subfolder in it.
        var suffix = Path.DirectorySeparatorChar + AccountSubfolder;
        return full.EndsWith(suffix, StringComparison.OrdinalIgnoreCase) ? full : Path.Combine(full, AccountSubfolder);
    }

    /// <summary>The folder as the user picked it, or null while none has been chosen.</summary>
    public static string? TryGetConfiguredRoot()
    {
        var root = Store.TryGetConfiguredRoot();
        return string.IsNullOrWhiteSpace(root) ? null : root!.Trim();
    }

    internal static void SetConfiguredRoot(string root) => Store.SetConfiguredRoot(Normalize(root));

    /// <summary>
    /// Tries to write a file in the folder, or, while it does not exist yet, in its nearest existing
    /// parent, so checking a choice creates no folders.
    /// </summary>
    public static bool IsWritable(string path)
    {
        try
        {
            var dir = new DirectoryInfo(Normalize(path));
            while (dir is not null && !dir.Exists)
                dir = dir.Parent;
            if (dir is null)
                return false;

            var probe = Path.Combine(dir.FullName, ".write-test-" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Free bytes on the drive holding the path, or null when that cannot be read (e.g. a network path).</summary>
    public static long? TryGetFreeSpaceBytes(string path)
    {
        try
        {
            var drive = new DriveInfo(Path.GetPathRoot(Normalize(path))!);
            return drive.AvailableFreeSpace;
        }
        catch
        {
            return null;
        }
    }

    private static string Normalize(string path)
    {
        var full = Path.GetFullPath(path.Trim());
        var root = Path.GetPathRoot(full) ?? "";
        return full.Length > root.Length
            ? full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            : full;
    }

    /// <summary>
    /// Keeps the chosen root in a one-line file under %LOCALAPPDATA%\GarriRa, which no data root
    /// contains, so moving the data never moves the pointer to it.
    /// </summary>
    internal sealed class PointerFileStore(string pointerPath) : IDataRootStore
    {
        private readonly object _gate = new();
        private bool _loaded;
        private string? _root;

        public string? TryGetConfiguredRoot()
        {
            lock (_gate)
            {
                if (!_loaded)
                {
                    _root = Read();
                    _loaded = true;
                }
                return _root;
            }
        }

        public void SetConfiguredRoot(string root)
        {
            lock (_gate)
            {
                // The new root applies in this run even when the file cannot be written; the picker
                // then shows again at the next start.
                _root = root;
                _loaded = true;
            }

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(pointerPath)!);
                File.WriteAllText(pointerPath, root);
            }
            catch (Exception ex)
            {
                AppLogger.Warn("Data root choice could not be saved: " + ex.Message);
            }
        }

        private string? Read()
        {
            try
            {
                if (!File.Exists(pointerPath))
                    return null;
                var root = File.ReadAllText(pointerPath).Trim();
                // A relative or damaged entry counts as no choice, so the picker asks again.
                return root.Length > 0 && Path.IsPathRooted(root) ? root : null;
            }
            catch
            {
                return null;
            }
        }
    }
}
