using SELVILOR.App.Localization;

namespace SELVILOR.App.Services;

/// <summary>
/// The engines that ship beside the program, one folder each under &lt;install root&gt;/engines
/// (whisper, llama). The installers copy a bundle's program files, the engine's exe and its DLLs,
/// into the data root's engines folder, which the engines run from.
/// </summary>
internal static class EngineBundle
{
    public static string DefaultRoot => Path.Combine(AppPaths.InstallRoot, "engines");

    public static string WhisperDir(string bundleRoot) => Path.Combine(bundleRoot, "whisper");

    public static string LlamaDir(string bundleRoot) => Path.Combine(bundleRoot, "llama");

    /// <summary>
    /// Deletes the engine's exe and the DLLs beside it. A file that cannot be deleted, usually
    /// because the engine still runs, throws with the message the user sees.
    /// </summary>
    public static void ClearProgramFiles(string enginesDir, string exeName, string engineName)
    {
        if (!Directory.Exists(enginesDir))
            return;

        foreach (var path in ProgramFiles(enginesDir, exeName))
        {
            try
            {
                File.Delete(path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                throw new IOException(Lang.T("bootstrap_engine_in_use", engineName, Path.GetFileName(path)), ex);
            }
        }
    }

    /// <summary>Copies the bundle's exe and DLLs whose file name <paramref name="include"/> accepts.</summary>
    public static void CopyProgramFiles(string sourceDir, string targetDir, string exeName, Func<string, bool> include)
    {
        Directory.CreateDirectory(targetDir);
        foreach (var path in ProgramFiles(sourceDir, exeName))
        {
            var name = Path.GetFileName(path);
            if (include(name))
                File.Copy(path, Path.Combine(targetDir, name), overwrite: true);
        }
    }

    private static List<string> ProgramFiles(string dir, string exeName)
    {
        var files = new List<string>();
        var exe = Path.Combine(dir, exeName);
        if (File.Exists(exe))
            files.Add(exe);
        files.AddRange(Directory.GetFiles(dir, "*.dll"));
        return files;
    }
}
