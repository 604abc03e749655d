using System.Reflection;

namespace SELVILOR.App;

/// <summary>The product's name and the running version, as shown in the UI and sent to the server.</summary>
public static class AppBranding
{
    public const string Name = "GarriRa";

    /// <summary>
    /// The assembly's informational version without the "+commit" suffix the SDK appends, else its
    /// file version.
    /// </summary>
    public static string Version { get; } = ReadVersion();

    private static string ReadVersion()
    {
        var assembly = typeof(AppBranding).Assembly;
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
            return informational!.Split('+')[0];
        return assembly.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version
               ?? assembly.GetName().Version?.ToString()
               ?? "0.0.0";
    }
}
