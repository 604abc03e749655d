namespace SELVILOR.App.Config;

public static class AsrModelDefaults
{
    /// <summary>The one Whisper model the app downloads (ggml-large-v3-turbo-q8_0.bin).</summary>
    public const string Default = "large-v3-turbo-q8_0";

    /// <summary>
    /// Only the shipped model is installed, so every stored id (an older model, a file name, empty
    /// or null) becomes it, as Settings and the bootstrap also pin it.
    /// </summary>
    public static string NormalizeModelId(string? model) => Default;
}
