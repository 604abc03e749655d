namespace SELVILOR.App.Services;

/// <summary>
/// The rules around applying and announcing a downloaded update: the version order, the
/// installer's command for each of the three ways an update is applied, and the argument that
/// tells the restarted program it came back from a silent update.
/// </summary>
internal static class UpdateTimingRules
{
    /// <summary>
    /// Passed to the program started after an automatic (idle) update, so it starts quietly and
    /// shows only the "installed" card.
    /// </summary>
    public const string AutomaticUpdateRestartArgument = "--after-auto-update";

    /// <summary>The ways a downloaded installer is run.</summary>
    public enum ApplyMode
    {
        /// <summary>The user said yes to "update now": the installer shows its progress, then the program starts again.</summary>
        Interactive,
        /// <summary>The program was idle long enough: no installer window, then a quiet restart.</summary>
        SilentRestart,
        /// <summary>The user quit the program: no installer window and no restart.</summary>
        OnExit,
    }

    public static bool IsRestartAfterAutomaticUpdate(IEnumerable<string>? args) =>
        args != null && args.Any(a => string.Equals(a, AutomaticUpdateRestartArgument, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// True when the running version is the marker's target or a later one, i.e. the staged
    /// update has been installed. An unreadable version never counts as installed.
    /// </summary>
    public static bool IsInstalled(string targetVersion, string currentVersion) =>
        CompareVersions(currentVersion, targetVersion) is >= 0;

    /// <summary>
    /// Compares dotted numeric versions ("1.4.10" &gt; "1.4.9"); a leading "v" and any "-suffix" or
    /// "+build" part are ignored, missing parts count as 0. Null when either is not a version.
    /// </summary>
    public static int? CompareVersions(string? left, string? right)
    {
        if (!TryParseVersion(left, out var a) || !TryParseVersion(right, out var b))
            return null;

        for (var i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            var x = i < a.Length ? a[i] : 0;
            var y = i < b.Length ? b[i] : 0;
            if (x != y)
                return x < y ? -1 : 1;
        }

        return 0;
    }

    /// <summary>
    /// How a downloaded installer (an Inno Setup installer) is started for a mode. The installer
    /// never reboots the machine, closes a still-running copy of the program and does not start it
    /// again itself; the
    /// interactive update shows its progress, the other two run without a window. When the program
    /// is to come back, cmd waits for the installer and then starts the installed program, with
    /// <see cref="AutomaticUpdateRestartArgument"/> after a silent update; on exit it is not
    /// started again.
    /// </summary>
    public static ProcessStartInfo InstallerCommand(string installerPath, string programPath, ApplyMode mode)
    {
        var switches = mode == ApplyMode.Interactive
            ? "/SILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS /NORESTARTAPPLICATIONS"
            : "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS /NORESTARTAPPLICATIONS";
        var workingDirectory = Path.GetDirectoryName(installerPath) ?? "";
        if (mode == ApplyMode.OnExit)
        {
            return new ProcessStartInfo(installerPath, switches)
            {
                UseShellExecute = false,
                WorkingDirectory = workingDirectory,
            };
        }

        var restartArguments = mode == ApplyMode.SilentRestart ? " " + AutomaticUpdateRestartArgument : "";
        // The first word after /c is "start", not a quote, so cmd keeps every quote as written.
        return new ProcessStartInfo(
            "cmd.exe",
            $"/c start \"\" /wait \"{installerPath}\" {switches} & start \"\" \"{programPath}\"{restartArguments}")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = workingDirectory,
        };
    }

    private static bool TryParseVersion(string? text, out int[] parts)
    {
        parts = Array.Empty<int>();
        var value = text?.Trim();
        if (string.IsNullOrEmpty(value))
            return false;
        if (value![0] is 'v' or 'V')
            value = value.Substring(1);
        var end = value.IndexOfAny(['-', '+', ' ']);
        if (end >= 0)
            value = value.Substring(0, end);

        var pieces = value.Split('.');
        var numbers = new int[pieces.Length];
        for (var i = 0; i < pieces.Length; i++)
        {
            if (!int.TryParse(pieces[i], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out numbers[i]))
                return false;
        }

        parts = numbers;
        return true;
    }
}
