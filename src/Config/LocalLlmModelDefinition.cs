namespace SELVILOR.App.Config;

/// <summary>One local model of the catalog: the GGUF file under the models folder and where it comes from.</summary>
/// <param name="Id">The id stored in ai.local_model.</param>
/// <param name="FileName">The file name under AppPaths.Models.</param>
/// <param name="DownloadPath">The file's path on the model host (engine.model_host).</param>
/// <param name="MinBytes">A file smaller than this is a partial download.</param>
/// <param name="TypicalDownloadBytes">The download size, for the free-space check.</param>
/// <param name="SettingsLangKey">The Lang key of the model's name in the settings.</param>
/// <param name="ServerStartupTimeoutSeconds">How long loading the model into llama-server may take.</param>
public sealed record LocalLlmModelDefinition(
    string Id,
    string FileName,
    string DownloadPath,
    long MinBytes,
    long TypicalDownloadBytes,
    string SettingsLangKey,
    int ServerStartupTimeoutSeconds);
