namespace SELVILOR.App.Config;

/// <summary>The overlay's size in percent; 0 means automatic, chosen from the screen's width.</summary>
public static class OverlayScale
{
    public static readonly IReadOnlyList<int> ManualChoices = new[] { 75, 100, 125, 150, 175, 200 };

    /// <summary>A listed percent stays; 0 and anything unlisted is automatic (0).</summary>
    public static int Normalize(int percent) => ManualChoices.Contains(percent) ? percent : 0;

    /// <summary>The automatic percent for a screen this many pixels wide.</summary>
    public static int AutoFor(int screenWidth) => screenWidth switch
    {
        <= 1600 => 100,
        <= 2560 => 125,
        <= 3840 => 150,
        _ => 200,
    };
}
