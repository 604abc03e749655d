namespace SELVILOR.App.Config;

/// <summary>The local models the program can download and run, and whether their files are on disk.</summary>
public static class LocalLlmModelCatalog
{
    public const string DefaultId = LocalLlmModelIds.Gemma3_12B_Q5;

    public static IReadOnlyList<LocalLlmModelDefinition> AllModels { get; } = new[]
    {
        new LocalLlmModelDefinition(
            Id: LocalLlmModelIds.Gemma3_12B_Q5,
            FileName: "gemma-3-12b-it-Q5_K_M.gguf",
            DownloadPath: "unsloth/gemma-3-12b-it-GGUF/resolve/main/gemma-3-12b-it-Q5_K_M.gguf",
            MinBytes: 8_000_000_000,
            TypicalDownloadBytes: 8_450_000_000,
            SettingsLangKey: "local_model_gemma3_12b_q5",
            ServerStartupTimeoutSeconds: 120),
    };

    /// <summary>A catalog id (trimmed, any case) is kept; anything else becomes <see cref="DefaultId"/>.</summary>
    public static string NormalizeId(string? id)
    {
        var trimmed = id?.Trim();
        return AllModels.FirstOrDefault(m => string.Equals(m.Id, trimmed, StringComparison.OrdinalIgnoreCase))?.Id
            ?? DefaultId;
    }

    public static LocalLlmModelDefinition GetDefinition(string? id)
    {
        var normalized = NormalizeId(id);
        return AllModels.First(m => m.Id == normalized);
    }

    public static string GetModelPath(string? id) => Path.Combine(AppPaths.Models, GetDefinition(id).FileName);

    public static string GetModelPath(AppConfig config) => GetModelPath(config.Ai.LocalModel);

    /// <summary>The model's file exists and is at least its MinBytes long.</summary>
    public static bool IsModelReady(string? id)
    {
        var path = GetModelPath(id);
        return File.Exists(path) && new FileInfo(path).Length >= GetDefinition(id).MinBytes;
    }

    public static bool IsModelReady(AppConfig config) => IsModelReady(config.Ai.LocalModel);

    public static bool AreAllModelsReady() => AllModels.All(m => IsModelReady(m.Id));

    public static IReadOnlyList<LocalLlmModelDefinition> GetMissingModels()
        => AllModels.Where(m => !IsModelReady(m.Id)).ToArray();
}
