/*
 * Forces the AI backend to cloud when local LLM is not opted in or cannot be used, then applies
 * hardware backend rules, context preset constraints and fixed profile hotkeys.
 */
using SELVILOR.App.Services;

namespace SELVILOR.App.Config;

internal static class ConfigLoadPolicy
{
    public static void Apply(AppConfig config)
    {
        if (config.Ai.LocalLlmOptIn != true && AiBackendMode.IsLocal(config))
            config.Ai.Backend = "cloud";

        // Both cloud fallbacks run before EnforceBackendRules, so those rules see the fallback.
        if (!LocalLlmAvailability.CanUseLocalBackend(config) && AiBackendMode.IsLocal(config))
            config.Ai.Backend = "cloud";

        HardwareSuggestionService.EnforceBackendRules(config);
        ContextPresetService.EnsureConstraints(config);
        ProfileHotkeyBinding.ApplyFixedKeysToAll(config.Hotkeys.Profiles);
    }
}
