using System.Reflection;
using SELVILOR.App.Config;

namespace SELVILOR.App;

/// <summary>
/// Where the program's files live. The install root is the folder the program runs from (read
/// only: bundled config template, legal content, icon); the data root is the folder the user chose
/// through the data-folder picker, kept by <see cref="DataRootSettings"/>, or the default per-user
/// folder while none is chosen. Config, logs, temp files, models and engines live under the data
/// root.
/// </summary>
public static class AppPaths
{
    public static string InstallRoot { get; } = AppDomain.CurrentDomain.BaseDirectory;

    /// <summary>
    /// The folder AppHost makes the current directory; it is the install root, so content shipped
    /// beside the program is found by relative paths too.
    /// </summary>
    public static string Root => InstallRoot;

    /// <summary>
    /// Read on every access, so a new choice, or a store swapped in by tests through
    /// <see cref="DataRootSettings.Store"/>, applies at once.
    /// </summary>
    public static string DataRoot =>
        DataRootSettings.ResolveEffectiveRoot(DataRootSettings.TryGetConfiguredRoot() ?? DataRootSettings.GetDefaultRoot());

    /// <summary>True while the user has not chosen a data root yet.</summary>
    public static bool NeedsDataRootSelection => DataRootSettings.TryGetConfiguredRoot() is null;

    public static string UserData => Path.Combine(DataRoot, "user");

    public static string Logs => Path.Combine(DataRoot, "logs");

    public static string Temp => Path.Combine(DataRoot, "temp");

    public static string Models => Path.Combine(DataRoot, "models");

    /// <summary>
    /// The config template shipped beside the program, at
    /// &lt;install root&gt;/config/config.template.yaml. ConfigService copies it into the data root
    /// when no config exists yet.
    /// </summary>
    public static string BundledConfigPath => Path.Combine(InstallRoot, "config", "config.template.yaml");

    /// <summary>
    /// Keeps the picker's choice (the folder as picked, not the effective root) for later starts.
    /// The data root follows it at once; moving the old data is the caller's job.
    /// </summary>
    public static void ConfigureDataRoot(string chosenRoot) => DataRootSettings.SetConfiguredRoot(chosenRoot);

    /// <summary>
    /// Full path of a data-root-relative path such as "./engines/whisper" or "./models"; engines and
    /// models are downloaded into the data root. An absolute path is returned as it is.
    /// </summary>
    public static string Resolve(string path) => Path.GetFullPath(Path.Combine(DataRoot, path));

    public static string GetExecutablePath()
    {
        var entry = Assembly.GetEntryAssembly()?.Location;
        return string.IsNullOrEmpty(entry) ? Process.GetCurrentProcess().MainModule!.FileName : entry!;
    }
}
