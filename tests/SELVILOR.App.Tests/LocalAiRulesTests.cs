/*
 * Exercises the static rules that gate the local model backend: backend names, the reason local AI
 * is disabled for a config, the Privacy preset mode that follows, the opt-in migration for config
 * files lacking the key, and model readiness by file size. Configs are built in memory, and where
 * a model must exist WriteModelFile puts the default model's file under the temp data root. Order
 * inside a test matters: assertions before that write see no model, and assertions after it see a
 * ready one.
 */
using SELVILOR.App.Config;

namespace SELVILOR.App.Tests;

/// <summary>
/// The local AI rules. The data root (and so the models folder) points at a temp folder through a
/// pointer file there, as in DataRootTests; both swap the same static store, hence the collection.
/// </summary>
[Collection("DataRoot")]
public sealed class LocalAiRulesTests : TempDataRoot
{
    public LocalAiRulesTests() : base("root")
    {
    }

    /// <summary>Writes the model file with the given length (sparse, so no disk is really used).</summary>
    private static void WriteModelFile(long length)
    {
        // The file goes exactly where the catalog looks, so IsModelReady and the availability
        // checks see it.
        var path = LocalLlmModelCatalog.GetModelPath(LocalLlmModelCatalog.DefaultId);
        // A fresh data root has no models folder yet; CreateDirectory does nothing if it already
        // exists.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // FileMode.Create truncates an existing file, so a second call with a new length replaces
        // the first, as the readiness test does with 1000 and then MinBytes.
        using var file = new FileStream(path, FileMode.Create, FileAccess.Write);
        file.SetLength(length);
    }

    /// <summary>
    /// Every hardware field is set to its best value and the backend to local, so only the opt-in
    /// and the model file decide the outcome.
    /// </summary>
    private static AppConfig StrongMachine(bool? optIn)
    {
        var config = new AppConfig();
        config.Ai.LocalLlmOptIn = optIn;
        config.Ai.Backend = "local";
        config.Engine.Hardware.DetectedTier = "strong";
        config.Engine.Hardware.WhisperGpuProbeOk = true;
        config.Engine.Hardware.LocalAiBenchTier = "strong";
        config.Engine.Hardware.RuntimeProfile = "dedicated";
        return config;
    }

    [Fact]
    public void The_backend_is_local_only_when_it_says_local()
    {
        // Normalize trims and ignores case, so " Local " becomes "local"; any other name, the
        // empty string and null all fall back to "cloud".
        Assert.Equal("local", AiBackendMode.Normalize(" Local "));
        Assert.Equal("cloud", AiBackendMode.Normalize("gemini"));
        Assert.Equal("cloud", AiBackendMode.Normalize(""));
        Assert.Equal("cloud", AiBackendMode.Normalize(null));
        // IsLocal ignores case too; a default AppConfig is not local.
        Assert.True(AiBackendMode.IsLocal(new AppConfig { Ai = { Backend = "LOCAL" } }));
        Assert.False(AiBackendMode.IsLocal(new AppConfig()));
    }

    [Fact]
    public void Local_ai_needs_the_opt_in_the_model_and_a_fast_enough_bench()
    {
        var config = StrongMachine(optIn: true);
        // With the opt-in given, a missing model is the first blocking reason, and a download is
        // still offered.
        Assert.Equal("local_ai_disabled_no_model", LocalLlmAvailability.LocalBackendDisableReasonKey(config));
        Assert.True(LocalLlmAvailability.CanOfferLocalModelDownload(config));

        // A file of exactly MinBytes is enough, so the size check is inclusive.
        WriteModelFile(LocalLlmModelCatalog.GetDefinition(LocalLlmModelCatalog.DefaultId).MinBytes);
        Assert.True(LocalLlmAvailability.CanUseLocalBackend(config));
        Assert.True(AiBackendMode.AllowsLocal(config));
        // Opt-in, model and a strong bench together give Full Privacy.
        Assert.Equal(PrivacyPresetMode.Full, LocalLlmAvailability.GetPrivacyPresetMode(config));

        // The model is there but the user never opted in: offered to turn on; Privacy waits for it.
        var notOptedIn = StrongMachine(optIn: null);
        // A null opt-in counts as not opted in, even with the model present.
        Assert.Equal("local_ai_disabled_not_opted_in", LocalLlmAvailability.LocalBackendDisableReasonKey(notOptedIn));
        Assert.True(LocalLlmAvailability.CanOfferLocalAiEnable(notOptedIn));
        Assert.Equal(PrivacyPresetMode.NeedsGemma, LocalLlmAvailability.GetPrivacyPresetMode(notOptedIn));
        Assert.Equal("privacy_needs_gemma", LocalLlmAvailability.PrivacyBlockReasonKey(notOptedIn));

        // Gemma measured too slow: no local AI, Privacy keeps local dictation only.
        config.Engine.Hardware.LocalAiBenchTier = "medium";
        // The same config, still opted in with the model on disk, is now blocked only by the
        // medium bench; a null block key means Privacy stays offered, in its WhisperOnly form.
        Assert.Equal("local_ai_disabled_too_slow", LocalLlmAvailability.LocalBackendDisableReasonKey(config));
        Assert.Equal(PrivacyPresetMode.WhisperOnly, LocalLlmAvailability.GetPrivacyPresetMode(config));
        Assert.Null(LocalLlmAvailability.PrivacyBlockReasonKey(config));

        // A weak machine has no Privacy at all.
        config.Engine.Hardware.DetectedTier = "weak";
        // A weak detected tier gives no_gpu although the GPU probe flag is still true, and it
        // blocks Privacy outright.
        Assert.Equal("local_ai_disabled_no_gpu", LocalLlmAvailability.LocalBackendDisableReasonKey(config));
        Assert.Equal("privacy_unavailable_hardware", LocalLlmAvailability.PrivacyBlockReasonKey(config));
    }

    [Fact]
    public void A_file_without_the_opt_in_key_counts_as_opted_in_only_for_users_of_local_ai()
    {
        var cloudUser = new AppConfig();
        // A cloud user with no model on disk stays unanswered.
        LocalLlmInstallPolicy.ApplyLegacyOptInMigration(cloudUser, yamlHadLocalLlmOptInKey: false);
        Assert.Null(cloudUser.Ai.LocalLlmOptIn);

        var localUser = new AppConfig { Ai = { Backend = "local" } };
        LocalLlmInstallPolicy.ApplyLegacyOptInMigration(localUser, yamlHadLocalLlmOptInKey: false);
        // A local backend alone is enough to count as opted in.
        Assert.True(localUser.Ai.LocalLlmOptIn);

        var modelOnDisk = new AppConfig();
        // The model file alone is enough too, even with the default cloud backend.
        WriteModelFile(LocalLlmModelCatalog.GetDefinition(LocalLlmModelCatalog.DefaultId).MinBytes);
        LocalLlmInstallPolicy.ApplyLegacyOptInMigration(modelOnDisk, yamlHadLocalLlmOptInKey: false);
        Assert.True(modelOnDisk.Ai.LocalLlmOptIn);

        // A file that has the key keeps the user's answer, even an unanswered one.
        var asked = new AppConfig { Ai = { Backend = "local" } };
        // When the key was in the file nothing is changed, even for a local backend.
        LocalLlmInstallPolicy.ApplyLegacyOptInMigration(asked, yamlHadLocalLlmOptInKey: true);
        Assert.Null(asked.Ai.LocalLlmOptIn);
    }

    [Fact]
    public void Model_ids_normalise_to_a_catalog_id()
    {
        // Ids are matched after trimming and ignoring case; an unknown id or null falls back to
        // the default, and GetDefinition falls back the same way.
        Assert.Equal(LocalLlmModelIds.Gemma3_12B_Q5, LocalLlmModelCatalog.NormalizeId(" GEMMA3-12B-Q5 "));
        Assert.Equal(LocalLlmModelCatalog.DefaultId, LocalLlmModelCatalog.NormalizeId("llama-7b"));
        Assert.Equal(LocalLlmModelCatalog.DefaultId, LocalLlmModelCatalog.NormalizeId(null));
        Assert.Equal(LocalLlmModelCatalog.DefaultId, LocalLlmModelCatalog.GetDefinition("unknown").Id);
    }

    [Fact]
    public void A_model_is_ready_only_when_its_file_reaches_the_minimum_size()
    {
        var id = LocalLlmModelCatalog.DefaultId;
        // The model path lies under AppPaths.Models, which here resolves inside the temp data
        // root.
        Assert.StartsWith(AppPaths.Models, LocalLlmModelCatalog.GetModelPath(id));
        Assert.False(LocalLlmModelCatalog.IsModelReady(id));

        // 1000 bytes is below MinBytes, so the model stays not ready and is listed as missing.
        WriteModelFile(1000);
        Assert.False(LocalLlmModelCatalog.IsModelReady(id));
        Assert.Contains(LocalLlmModelCatalog.GetMissingModels(), m => m.Id == id);

        WriteModelFile(LocalLlmModelCatalog.GetDefinition(id).MinBytes);
        Assert.True(LocalLlmModelCatalog.IsModelReady(id));
        // With the default model ready, the catalog reports everything ready and nothing missing.
        Assert.True(LocalLlmModelCatalog.AreAllModelsReady());
        Assert.Empty(LocalLlmModelCatalog.GetMissingModels());
    }
}
