namespace SELVILOR.App.Config;

/// <summary>The Gemini models the cloud AI steps may use; the settings offer exactly these.</summary>
public static class CloudModelDefaults
{
    public const string FlashLite = "gemini-3.1-flash-lite";
    public const string Flash = "gemini-3.5-flash";

    public const string Default = FlashLite;

    private static readonly string[] Known = { FlashLite, Flash };

    /// <summary>A known model id (trimmed, any case) is kept; anything else becomes <see cref="Default"/>.</summary>
    public static string Normalize(string? model)
    {
        var trimmed = model?.Trim();
        return Known.FirstOrDefault(id => string.Equals(id, trimmed, StringComparison.OrdinalIgnoreCase)) ?? Default;
    }
}
