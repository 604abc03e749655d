/*
 * Turns launching at Windows sign-in on or off through a value under the current user's Run
 * registry key. Apply follows the config flag, Enable writes the quoted executable path, and
 * Disable removes the value. IsRegisteredInWindows reports whether a string value is present.
 */
using Microsoft.Win32;

namespace SELVILOR.App.Services;

public static class StartupService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RegistryValueName = "GarriRa";

    /// <summary>True when the per-user Run value exists (installer or in-app toggle).</summary>
    public static bool IsRegisteredInWindows()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, false);
        // Only a string value counts. A value of another type reads as not registered.
        return key?.GetValue(RegistryValueName) is string;
    }

    public static void Apply(Config.AppConfig config)
    {
        try
        {
            if (config.Startup.RunAtWindowsStartup)
                Enable();
            else
                Disable();
        }
        catch (Exception ex)
        {
            AppLogger.Error("Startup registry: " + ex.Message);
            // The error is logged and rethrown, so callers still see the failure.
            throw;
        }
    }

    public static void Enable()
    {
        var exePath = AppPaths.GetExecutablePath();
        if (!File.Exists(exePath))
            throw new FileNotFoundException("Indító nem található: " + exePath);

        // The path is quoted so that a path containing spaces is read as one program.
        var command = $"\"{exePath}\"";
        // Every Windows has the Run key; it is created where it is missing (Mono's registry).
        using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath)
                        ?? throw new InvalidOperationException("Nem sikerült megnyitni a Run registry kulcsot.");

        key.SetValue(RegistryValueName, command);
        AppLogger.Info("Windows startup enabled: " + command);
    }

    public static void Disable()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, true);
        // A missing key or value makes this a no-op, and nothing is logged.
        if (key?.GetValue(RegistryValueName) == null) return;

        key.DeleteValue(RegistryValueName, false);
        AppLogger.Info("Windows startup disabled");
    }
}
