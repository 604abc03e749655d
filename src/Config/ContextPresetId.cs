namespace SELVILOR.App.Config;

/// <summary>The context presets: "privacy" (no cloud step) or "off".</summary>
public static class ContextPresetId
{
    public const string Default = "off";
    public const string Privacy = "privacy";

    /// <summary>Anything but "privacy" (trimmed, any case) is "off".</summary>
    public static string Normalize(string? presetId)
        => string.Equals(presetId?.Trim(), Privacy, StringComparison.OrdinalIgnoreCase) ? Privacy : Default;
}
