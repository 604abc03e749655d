namespace SELVILOR.App.Config;

/// <summary>How the overlay stays on screen: "fixed" (always shown) or "auto" (hidden while idle).</summary>
public static class OverlayPresenceMode
{
    public const string Fixed = "fixed";
    public const string Auto = "auto";

    /// <summary>"auto" (trimmed, any case) stays; anything else is "fixed".</summary>
    public static string Normalize(string? mode)
        => string.Equals(mode?.Trim(), Auto, StringComparison.OrdinalIgnoreCase) ? Auto : Fixed;

    public static bool IsFixed(string? mode) => Normalize(mode) == Fixed;
}
