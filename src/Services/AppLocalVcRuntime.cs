namespace SELVILOR.App.Services;

/// <summary>
/// The Visual C++ runtime DLLs the engines need ship beside the program (app-local deployment),
/// so no VC++ redistributable has to be installed; they are copied next to each engine.
/// </summary>
internal static class AppLocalVcRuntime
{
    private static readonly string[] Patterns = ["vcruntime140*.dll", "msvcp140*.dll"];

    public static string DefaultSource => AppPaths.InstallRoot;

    /// <summary>Copies the runtime DLLs found in <paramref name="sourceDir"/> that the target lacks or holds in another size.</summary>
    public static void EnsureNextTo(string targetDir, string sourceDir)
    {
        if (!Directory.Exists(sourceDir))
            return;

        foreach (var pattern in Patterns)
        {
            foreach (var source in Directory.GetFiles(sourceDir, pattern))
            {
                var target = Path.Combine(targetDir, Path.GetFileName(source));
                if (File.Exists(target) && new FileInfo(target).Length == new FileInfo(source).Length)
                    continue;
                File.Copy(source, target, overwrite: true);
            }
        }
    }
}
