namespace SELVILOR.App.Services;

/// <summary>Fixed settings of the local LLM (llama-server) and its chat requests.</summary>
internal static class LocalLlmDefaults
{
    /// <summary>Model files of earlier releases, removed from the models folder when found.</summary>
    public static readonly string[] LegacyModelFileNames =
    [
        "gemma-3-4b-it-Q4_K_M.gguf",
        "gemma-3-12b-it-Q4_K_M.gguf",
    ];

    /// <summary>The loopback port llama-server is started on.</summary>
    public const int Port = 39281;

    /// <summary>Context size per loaded model (-c).</summary>
    public const int ContextSize = 8192;

    /// <summary>Upper limit of one answer, in tokens.</summary>
    public const int MaxOutputTokens = 2048;

    /// <summary>How long llama-server may take to answer /health after it is started.</summary>
    public static readonly TimeSpan ServerStartTimeout = TimeSpan.FromSeconds(30);
}
