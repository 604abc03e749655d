namespace SELVILOR.App.Config;

/// <summary>
/// Where the AI steps (refine, translate) run: "cloud" (Gemini through the vendor's server) or
/// "local" (Gemma through llama-server on this machine).
/// </summary>
public static class AiBackendMode
{
    public const string Cloud = "cloud";
    public const string Local = "local";

    /// <summary>"local" (trimmed, any case) stays local; anything else, empty or null is "cloud".</summary>
    public static string Normalize(string? backend)
        => string.Equals(backend?.Trim(), Local, StringComparison.OrdinalIgnoreCase) ? Local : Cloud;

    public static bool IsLocal(string? backend) => Normalize(backend) == Local;

    /// <summary>True when the config asks for the local backend; whether it can run is <see cref="AllowsLocal"/>.</summary>
    public static bool IsLocal(AppConfig config) => IsLocal(config.Ai.Backend);

    /// <summary>True when the local backend may really be used on this machine with this config.</summary>
    public static bool AllowsLocal(AppConfig config) => LocalLlmAvailability.CanUseLocalBackend(config);
}
