/*
 * Gathers environment problems as HealthIssue records, each with a stable code, a localized
 * message and a flag marking whether it blocks. Check chooses one of two paths. In cloud light
 * mode it needs only an API base URL and a stored license key. Otherwise it checks the Whisper CLI
 * and model and Vulkan libraries, plus the llama engine, model and Vulkan library when AI runs
 * locally. FormatIssues joins the messages for display.
 */
using SELVILOR.App.Config;
using SELVILOR.App.Localization;

namespace SELVILOR.App.Services;

/// <summary>
/// A false Blocking value marks an advisory issue only.
/// </summary>
public sealed record HealthIssue(string Code, string Message, bool Blocking);

public static class EnvironmentHealth
{
    public static IReadOnlyList<HealthIssue> Check(AppConfig config)
    {
        if (CloudLightFeature.IsEnabled(config))
        {
            return CheckCloudLight(config);
        }

        return CheckWhisperPath(config);
    }

    /// <summary>
    /// Issues appear in check order; an empty list means every check passed.
    /// </summary>
    private static List<HealthIssue> CheckWhisperPath(AppConfig config)
    {
        var issues = new List<HealthIssue>();
        if (WhisperRunner.ResolveCliPath(config) is null)
        {
            issues.Add(new HealthIssue("whisper_cli", Lang.T("health_whisper_cli"), Blocking: true));
        }

        if (WhisperRunner.FindModelPath(config, config.Engine.Asr.Model) is null)
        {
            issues.Add(new HealthIssue(
                "whisper_model",
                Lang.T("health_whisper_model", config.Engine.Asr.Model),
                Blocking: true));
        }

        // Path.Combine with a single argument returns it unchanged.
        var whisperDir = Path.Combine(AppPaths.Resolve("./engines/whisper"));
        var hasVulkan = File.Exists(Path.Combine(whisperDir, "ggml-vulkan.dll"));
        var backend = AsrBackendResolver.EffectiveBackend(config);
        // If user asked for vulkan but the bundle has no vulkan dll, flag that as a
        // blocking issue so they know why it's CPU.
        if (backend == "vulkan" && !hasVulkan)
        {
            issues.Add(new HealthIssue("whisper_vulkan", Lang.T("health_vulkan"), Blocking: true));
        }
        else if (!hasVulkan && backend == "cpu")
        {
            issues.Add(new HealthIssue("whisper_vulkan_optional", Lang.T("health_vulkan_optional"), Blocking: false));
        }

        // Llama checks run only when some AI feature is on and its backend is local.
        if (AiFeature.IsAnyAiEnabled(config) && AiBackendMode.IsLocal(config))
        {
            if (!LocalLlmBootstrap.IsEngineReady())
            {
                issues.Add(new HealthIssue("llama_server", Lang.T("health_llama_server"), Blocking: true));
            }

            if (!LocalLlmBootstrap.IsModelReady(config))
            {
                // The message names the catalog file for the configured local model.
                var modelFile = LocalLlmModelCatalog.GetDefinition(config.Ai.LocalModel).FileName;
                issues.Add(new HealthIssue("local_llm_model", Lang.T("health_local_llm_model", modelFile), Blocking: true));
            }

            var llamaDir = LocalLlmBootstrap.EnginesDir;
            // Same situation as Whisper: if user picked the Vulkan engine but it's not
            // installed, surface that as blocking so the user knows to reinstall.
            if (backend == "vulkan" && !LlamaBundleInstaller.HasVulkanDll(llamaDir))
            {
                issues.Add(new HealthIssue(
                    "llama_vulkan",
                    Lang.T("health_llama_vulkan"), Blocking: true));
            }
        }

        return issues;
    }

    /// <summary>
    /// No Whisper or llama checks run in this mode.
    /// </summary>
    private static List<HealthIssue> CheckCloudLight(AppConfig config)
    {
        var issues = new List<HealthIssue>();
        if (string.IsNullOrWhiteSpace(config.Api.BaseUrl))
        {
            issues.Add(new HealthIssue("cloud_light_api", Lang.T("health_cloud_light_api"), Blocking: true));
        }

        if (string.IsNullOrWhiteSpace(UserLicenseStore.LoadKey()))
        {
            issues.Add(new HealthIssue("cloud_light_license", Lang.T("health_cloud_light_license"), Blocking: true));
        }

        return issues;
    }

    /// <summary>
    /// Separates messages with a blank line; no issues gives an empty string.
    /// </summary>
    public static string FormatIssues(IEnumerable<HealthIssue> issues)
        => string.Join(Environment.NewLine + Environment.NewLine, issues.Select(i => i.Message));
}
