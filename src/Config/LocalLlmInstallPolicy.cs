namespace SELVILOR.App.Config;

/// <summary>Rules about installing local AI that run when a config is loaded.</summary>
public static class LocalLlmInstallPolicy
{
    /// <summary>
    /// Files written before the local AI opt-in existed have no ai.local_llm_opt_in key. Their users
    /// got the local model without being asked, so whoever already uses the local backend or has the
    /// selected model on disk counts as opted in. Everyone else stays unasked (null).
    /// </summary>
    public static void ApplyLegacyOptInMigration(AppConfig config, bool yamlHadLocalLlmOptInKey)
    {
        if (yamlHadLocalLlmOptInKey || config.Ai.LocalLlmOptIn is not null)
            return;

        if (AiBackendMode.IsLocal(config) || LocalLlmModelCatalog.IsModelReady(config))
            config.Ai.LocalLlmOptIn = true;
    }
}
