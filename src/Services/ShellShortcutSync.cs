/*
 * Points existing shortcut files whose names contain the brand name at the installed icon file,
 * then asks the Windows shell to refresh its cached icons. TrySyncBrandIcon needs the .ico under
 * the install root to exist. It walks the enumerated .lnk files and updates each one through the
 * WScript.Shell COM object. Change notifications are sent only if at least one shortcut was saved.
 * Every exception is caught and at most logged, so callers never see one.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace SELVILOR.App.Services;

/// <summary>
/// Frissíti a már létező <c>GarriRa.lnk</c> parancsikonok ikonját.
/// Windows néha cache-eli a régi ikont — <c>SHChangeNotify</c> segít.
/// </summary>
internal static class ShellShortcutSync
{
    /// <summary>
    /// Shell event and flag values passed to SHChangeNotify. The IdList flag is paired with null
    /// items, and the PathW flag is paired with a path string.
    /// </summary>
    private const uint ShcneAssocChanged = 0x08000000;
    private const uint ShcneUpdateItem = 0x00002000;
    private const uint ShcnfIdList = 0x00000000;
    private const uint ShcnfPathW = 0x00000005;

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(uint eventId, uint flags, nint item1, nint item2);

    /// <summary>
    /// This overload marshals the path as a UTF-16 string, which matches the PathW flag.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern void SHChangeNotify(uint eventId, uint flags, string? item1, nint item2);

    /// <summary>
    /// Call after installer icon + shortcut names; EXE path unchanged during update.
    /// </summary>
    public static void TrySyncBrandIcon()
    {
        try
        {
            var ico = Path.Combine(AppPaths.InstallRoot, "garrira.ico");
            if (!File.Exists(ico)) return;

            // The ",0" suffix selects the first icon in the .ico file. The same string is compared
            // against each shortcut's current icon.
            var iconResource = $"{ico},0";
            var any = false;

            foreach (var lnk in EnumerateGarriRaShortcuts())
            {
                if (TrySetShortcutIcon(lnk, iconResource))
                    any = true;
            }

            if (!any) return;

            // The item update for the icon path is best effort. The association-changed notice
            // that follows asks the shell for a broader refresh.
            try
            {
                SHChangeNotify(ShcneUpdateItem, ShcnfPathW, ico, nint.Zero);
            }
            catch { /* ignore */ }

            SHChangeNotify(ShcneAssocChanged, ShcnfIdList, nint.Zero, nint.Zero);
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Shell shortcut icon sync skipped: " + ex.Message);
        }
    }

    /// <summary>
    /// Lazily yields matching .lnk paths from these folders: the per-user and all-users desktop,
    /// both Start Menu Programs folders, and the pinned taskbar folder. Only each folder's top
    /// level is searched, so shortcuts in Programs subfolders are not visited.
    /// </summary>
    private static IEnumerable<string> EnumerateGarriRaShortcuts()
    {
        var roots = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), "Programs"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Microsoft\\Internet Explorer\\Quick Launch\\User Pinned\\TaskBar")
        };

        foreach (var dir in roots)
        {
            // GetFolderPath returns an empty string for special folders that don't exist on this
            // system, so those roots are skipped. A folder that can't be listed is skipped too.
            if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
                continue;

            string[] files;
            try
            {
                files = Directory.GetFiles(dir, "*.lnk", SearchOption.TopDirectoryOnly);
            }
            catch
            {
                continue;
            }

            foreach (var path in files)
            {
                var name = Path.GetFileNameWithoutExtension(path);
                if (!name.Contains("GarriRa", StringComparison.OrdinalIgnoreCase)
                    && !name.Contains("GarriRa", StringComparison.OrdinalIgnoreCase))
                    continue;

                yield return path;
            }
        }
    }

    /// <summary>
    /// Returns true only when the shortcut was actually changed and saved. A shortcut with an empty
    /// target is still updated. It returns false when the target lacks the brand name, when the
    /// icon already matches, or on any COM failure.
    /// </summary>
    private static bool TrySetShortcutIcon(string lnkPath, string iconLocation)
    {
        try
        {
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType == null) return false;

            dynamic shell = Activator.CreateInstance(shellType)!;
            dynamic sc = shell.CreateShortcut(lnkPath);

            string target = sc.TargetPath as string ?? "";
            if (!string.IsNullOrWhiteSpace(target)
                && !target.Contains("GarriRa", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            string current = sc.IconLocation as string ?? "";
            if (string.Equals(current, iconLocation, StringComparison.OrdinalIgnoreCase))
                return false;

            sc.IconLocation = iconLocation;
            sc.Save();
            return true;
        }
        catch
        {
            return false;
        }
    }
}
