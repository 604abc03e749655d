/*
 * Drives ContextPresetService's Privacy switch on configs that Machine builds for a weak, medium
 * or strong measured GPU tier, checking which user settings Privacy overrides, which it snapshots
 * into Output.PrivacyRestore and which it hands back on exit. Medium machines get Whisper-only
 * Privacy with a raw tone, the cloud backend and accurate dictation. Strong machines with an
 * opted-in model on disk get the local backend and keep the tone, and weak ones are refused. The
 * settings tests build a real SettingsForm on an STA thread, reach its private Save and controls
 * by reflection, and inspect the copy passed to ConfigSaved.
 */
using System.Reflection;
using SELVILOR.App.Config;
using SELVILOR.App.Localization;
using SELVILOR.App.Services;
using SELVILOR.App.UI;

namespace SELVILOR.App.Tests;

/// <summary>
/// Privacy mode's switch and restore through ContextPresetService, and the rules the settings
/// form applies when the user presses Save. The data root is a temp folder, where the Gemma model
/// file of the full Privacy preset and the form's profile and config files live.
/// </summary>
[Collection("DataRoot")]
public sealed class PrivacyAndSettingsTests : TempDataRoot
{
    public PrivacyAndSettingsTests() : base("root")
    {
    }

    /// <summary>A measured machine of the tier, its user on cloud-light with the friendly tone and translation on.</summary>
    private static AppConfig Machine(string tier)
    {
        var config = new AppConfig();
        var hw = config.Engine.Hardware;
        hw.DetectedTier = tier;
        // Only a weak machine fails the GPU probe and runs on the CPU profile.
        hw.WhisperGpuProbeOk = tier != HardwareGpuTier.Weak;
        // Only the strong tier gets a bench result, so it is the only one where local AI can pass;
        // the others stay unmeasured.
        hw.LocalAiBenchTier = tier == HardwareGpuTier.Strong ? HardwareGpuTier.Strong : null;
        hw.RuntimeProfile = tier == HardwareGpuTier.Weak ? RuntimeProfileResolver.Cpu : RuntimeProfileResolver.Dedicated;
        hw.LastProbeUtc = DateTimeOffset.UtcNow;
        // These three user settings are what Privacy overrides and what the snapshot assertions
        // compare against.
        config.Engine.Asr.Performance.SpeedProfile = "cloud_light";
        RefinePrompts.ApplyDictationTone(config, "friendly");
        AiFeature.SetTranslateEnabled(config, true);
        return config;
    }

    // ---------------------------------------------------------------- privacy

    [Fact]
    public void Privacy_is_refused_on_a_weak_machine_and_nothing_changes()
    {
        var config = Machine(HardwareGpuTier.Weak);

        // A refusal returns false and leaves the config untouched: no snapshot, same tone, same
        // speed profile.
        Assert.False(ContextPresetService.TrySetPrivacyMode(config, true));

        Assert.False(ContextPresetService.IsPrivacyActive(config));
        Assert.Null(config.Output.PrivacyRestore);
        Assert.Equal("friendly", config.Ai.Style);
        Assert.Equal("cloud_light", config.Engine.Asr.Performance.SpeedProfile);
    }

    [Fact]
    public void Whisper_only_privacy_dictates_locally_in_the_raw_tone_and_off_gives_the_users_settings_back()
    {
        var config = Machine(HardwareGpuTier.Medium);

        Assert.True(ContextPresetService.TrySetPrivacyMode(config, true));

        Assert.True(ContextPresetService.IsPrivacyActive(config));
        Assert.True(ContextPresetService.RestrictsTonesToRaw(config));
        // Privacy forces local dictation in the accurate profile.
        Assert.Equal("accurate", config.Engine.Asr.Performance.SpeedProfile);
        // Without a usable local model, the tone drops to raw with refine and translation off, and
        // the backend stays cloud.
        Assert.Equal(("raw", false, false, "cloud"), (config.Ai.Style, config.Ai.RefineEnabled, config.Ai.TranslateEnabled, config.Ai.Backend));
        Assert.False(ContextPresetService.ViolatesPrivacyContract(config));
        // The snapshot keeps the pre-Privacy tone, refine, translation and speed profile; the
        // backend is not part of this comparison.
        var snapshot = config.Output.PrivacyRestore!;
        Assert.Equal(("friendly", true, true, "cloud_light"), (snapshot.AiStyle, snapshot.RefineEnabled, snapshot.TranslateEnabled, snapshot.SpeedProfile));

        // Switching off puts the snapshot back, clears it, and leaves the backend on cloud.
        Assert.True(ContextPresetService.TrySetPrivacyMode(config, false));

        Assert.False(ContextPresetService.IsPrivacyActive(config));
        Assert.Null(config.Output.PrivacyRestore);
        Assert.Equal("cloud_light", config.Engine.Asr.Performance.SpeedProfile);
        Assert.Equal(("friendly", true, true, "cloud"), (config.Ai.Style, config.Ai.RefineEnabled, config.Ai.TranslateEnabled, config.Ai.Backend));
    }

    [Fact]
    public void Full_privacy_keeps_the_tone_on_the_local_model_and_turns_translation_off()
    {
        var config = Machine(HardwareGpuTier.Strong);
        config.Ai.LocalLlmOptIn = true;
        // This overload resolves the path from config.Ai.LocalModel; writing MinBytes there makes
        // that model ready for the opted-in strong machine.
        var model = LocalLlmModelCatalog.GetModelPath(config);
        Directory.CreateDirectory(Path.GetDirectoryName(model)!);
        using (var file = new FileStream(model, FileMode.Create))
            file.SetLength(LocalLlmModelCatalog.GetDefinition(config.Ai.LocalModel).MinBytes);

        Assert.True(ContextPresetService.TrySetPrivacyMode(config, true));

        Assert.False(ContextPresetService.RestrictsTonesToRaw(config));
        // The local model keeps the friendly tone and refine, but translation is still switched
        // off and the backend becomes local.
        Assert.Equal(("friendly", true, false, "local"), (config.Ai.Style, config.Ai.RefineEnabled, config.Ai.TranslateEnabled, config.Ai.Backend));
        Assert.Equal("accurate", config.Engine.Asr.Performance.SpeedProfile);

        // Applying the "off" preset ends Privacy the same way as switching it off, with the tone,
        // translation and the cloud backend restored.
        ContextPresetService.Apply(config, "off");

        Assert.Equal(("friendly", true, true, "cloud"), (config.Ai.Style, config.Ai.RefineEnabled, config.Ai.TranslateEnabled, config.Ai.Backend));
    }

    [Fact]
    public void A_raw_snapshot_restores_with_refine_off_and_an_exit_without_restore_keeps_privacys_tone()
    {
        var config = Machine(HardwareGpuTier.Medium);
        ContextPresetService.TrySetPrivacyMode(config, true);
        // Editing the snapshot shows that refine follows the restored tone: raw comes back with
        // refine off, although the snapshot recorded it as on.
        config.Output.PrivacyRestore!.AiStyle = "raw";
        ContextPresetService.TrySetPrivacyMode(config, false);
        Assert.Equal(("raw", false), (config.Ai.Style, config.Ai.RefineEnabled));

        var other = Machine(HardwareGpuTier.Medium);
        ContextPresetService.TrySetPrivacyMode(other, true);
        // Without restore, tone and translation stay as Privacy set them, yet the speed profile
        // still returns to cloud_light.
        ContextPresetService.TrySetPrivacyMode(other, false, restoreOnExit: false);
        Assert.Equal(("raw", false, "cloud_light"), (other.Ai.Style, other.Ai.TranslateEnabled, other.Engine.Asr.Performance.SpeedProfile));
    }

    [Fact]
    public void A_tone_change_is_held_to_privacy_and_a_setting_that_breaks_it_switches_it_off_without_restoring()
    {
        var config = Machine(HardwareGpuTier.Medium);
        ContextPresetService.TrySetPrivacyMode(config, true);

        // A tone picked on the bar under Whisper-only Privacy is pulled back to raw; Privacy stays.
        RefinePrompts.ApplyDictationTone(config, "business");
        // Under Whisper-only Privacy any tone other than raw is pulled back to raw, and Privacy
        // stays active.
        ContextPresetService.EnsureConstraints(config);
        Assert.True(ContextPresetService.IsPrivacyActive(config));
        Assert.Equal("raw", config.Ai.Style);

        // A saved setting that needs the cloud switches Privacy off and restores nothing.
        config.Engine.Asr.Performance.SpeedProfile = "cloud_light";
        // True reports that Privacy was switched off; the snapshot is dropped, so the raw tone
        // stays instead of going back to friendly.
        Assert.True(ContextPresetService.ReconcilePrivacyWithConfig(config));
        Assert.False(ContextPresetService.IsPrivacyActive(config));
        Assert.Equal("raw", config.Ai.Style);
        Assert.Null(config.Output.PrivacyRestore);
    }

    // ---------------------------------------------------------------- settings save

    [Fact]
    public void Settings_save_pins_the_models_and_hotkeys_and_moves_a_weak_machine_to_cloud_dictation()
    {
        // Each value below is one that Save is expected to overwrite, including a local backend on
        // a machine that cannot run it.
        var config = Machine(HardwareGpuTier.Weak);
        config.Engine.Asr.Model = "tiny";
        config.Engine.Asr.Performance.SpeedProfile = "accurate";
        config.Ai.CloudModel = "gemini-3.5-flash";
        config.Ai.Backend = "local";
        config.Hotkeys.Profiles[1].Keys = ["Ctrl", "Alt", "X"];

        // The auto-paste box is reached through its private field and unchecked before Save runs.
        var saved = SaveThroughForm(config, form => Field<CheckBox>(form, "_autoPasteCheck").Checked = false);

        // Whatever was typed, Save pins the dictation model and the cloud model to fixed ids, and
        // resets every hotkey profile, including the edited second one, to Ctrl+Shift+Space.
        Assert.Equal("large-v3-turbo-q8_0", saved.Engine.Asr.Model);
        Assert.Equal("gemini-3.1-flash-lite", saved.Ai.CloudModel);
        Assert.All(saved.Hotkeys.Profiles, p => Assert.Equal(["Ctrl", "Shift", "Space"], p.Keys));
        // A weak machine is moved to cloud dictation and the cloud backend, with AI switched on.
        Assert.Equal("cloud_light", saved.Engine.Asr.Performance.SpeedProfile);
        Assert.Equal("cloud", saved.Ai.Backend);
        Assert.True(saved.Ai.Enabled);
        Assert.False(saved.Output.AutoPasteAfterDictation);
        // The host's config is left alone: only ConfigSaved hands the edited copy over.
        Assert.True(config.Output.AutoPasteAfterDictation);
    }

    [Fact]
    public void Opening_and_saving_the_settings_unchanged_is_no_override_of_the_hardware_suggestions()
    {
        // A strong machine with no edits: opening and saving the form unchanged must not mark the
        // suggestions as overridden.
        var saved = SaveThroughForm(Machine(HardwareGpuTier.Strong), _ => { });

        Assert.False(saved.Engine.Hardware.UserOverrodeSuggestions);
    }

    /// <summary>
    /// Builds the settings form on an STA thread for the config (in the current UI language, so
    /// other tests keep theirs), lets <paramref name="edit"/> change its controls, presses Save and
    /// returns what the form handed over through ConfigSaved.
    /// </summary>
    private AppConfig SaveThroughForm(AppConfig config, Action<SettingsForm> edit)
    {
        // The form follows the config's language, so pinning it to Lang.Current leaves the
        // process-wide UI language as it was.
        config.Ui.Language = Lang.Current;
        AppConfig? saved = null;
        Exception? error = null;
        // Exceptions are captured and rethrown after Join, because one left unhandled on a worker
        // thread would end the test process rather than fail this test.
        var thread = new Thread(() =>
        {
            try
            {
                // The ConfigService writes to config.yaml in the temp folder from the base class.
                using var form = new SettingsForm(config, new ConfigService(Path.Combine(_temp, "config.yaml")));
                // The handler receives the edited copy the form hands over; the caller's config
                // itself is not this object.
                form.ConfigSaved += c => saved = c;
                edit(form);
                // Save as its button runs it (PerformClick needs a shown form).
                typeof(SettingsForm).GetMethod("Save", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(form, null);
            }
            catch (Exception ex)
            {
                error = ex;
            }
        });
        // WinForms controls need a single-threaded apartment, and the state must be set before
        // Start.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // Join makes saved and error safe to read on the test thread.
        thread.Join();
        if (error is not null)
            throw error;
        // A null here means Save returned without raising ConfigSaved.
        return saved ?? throw new InvalidOperationException("Save raised no ConfigSaved.");
    }

    /// <summary>
    /// Reads a private instance field by name; if the field does not exist, the lookup returns null
    /// and the call fails right here.
    /// </summary>
    private static T Field<T>(object owner, string name)
        => (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(owner)!;
}
