/*
 * Switches the "privacy" context preset on and off on an AppConfig and keeps its settings
 * consistent while it stays on. TrySetPrivacyMode is the single switch: turning privacy on saves a
 * restore snapshot and then forces local-audio settings, and turning it off resets cloud defaults
 * and can re-apply part of that snapshot. Apply maps any preset id onto that switch.
 * ViolatesPrivacyContract tests current settings against the active mode's rules, and
 * ReconcilePrivacyWithConfig either re-applies the rules or leaves privacy when they are broken.
 * Every method changes the passed config in place, and the privacy mode (Full, WhisperOnly or a
 * blocked mode) is queried from LocalLlmAvailability on each call rather than stored.
 */
using System;
using SELVILOR.App.Config;

namespace SELVILOR.App.Services;

internal static class ContextPresetService
{
    /// <summary>
    /// The id is normalized before the ordinal comparison, so only an id that normalizes to exactly
    /// "privacy" counts as active, and every other id, including "off", reads as inactive.
    /// </summary>
    public static bool IsPrivacyActive(AppConfig config) =>
        string.Equals(ContextPresetId.Normalize(config.Output.ActiveContextPresetId), "privacy", StringComparison.Ordinal);

    /// <summary>
    /// Records that the user edited a setting under the active preset; ApplyPrivacy and ExitPrivacy
    /// both reset this flag to false.
    /// </summary>
    public static void MarkUserOverride(AppConfig config) => config.Output.ContextPresetModified = true;

    /// <summary>
    /// True when any AI toggle, the style, the backend, either model name or the speed profile
    /// differs; strings compare case-insensitively, so "Raw" against "raw" is not a change.
    /// </summary>
    public static bool HasPresetRelevantChanges(AppConfig before, AppConfig after) =>
        before.Ai.Enabled != after.Ai.Enabled
        || before.Ai.RefineEnabled != after.Ai.RefineEnabled
        || before.Ai.TranslateEnabled != after.Ai.TranslateEnabled
        || !string.Equals(before.Ai.Style, after.Ai.Style, StringComparison.OrdinalIgnoreCase)
        || !string.Equals(before.Ai.Backend, after.Ai.Backend, StringComparison.OrdinalIgnoreCase)
        || !string.Equals(before.Ai.LocalModel, after.Ai.LocalModel, StringComparison.OrdinalIgnoreCase)
        || !string.Equals(before.Ai.CloudModel, after.Ai.CloudModel, StringComparison.OrdinalIgnoreCase)
        || !string.Equals(before.Engine.Asr.Performance.SpeedProfile, after.Engine.Asr.Performance.SpeedProfile, StringComparison.OrdinalIgnoreCase);

    // Whisper Only mode = dictation only, no AI rewrite. Forces the Raw tone.
    public static bool RestrictsTonesToRaw(AppConfig config) =>
        IsPrivacyActive(config) &&
        LocalLlmAvailability.GetPrivacyPresetMode(config) == PrivacyPresetMode.WhisperOnly;

    /// <summary>
    /// Only the Full and WhisperOnly modes allow privacy; every other mode blocks it.
    /// </summary>
    public static bool CanEnablePrivacy(AppConfig config)
    {
        var mode = LocalLlmAvailability.GetPrivacyPresetMode(config);
        return mode == PrivacyPresetMode.Full || mode == PrivacyPresetMode.WhisperOnly;
    }

    /// <summary>Single entry point for turning Privacy on or off.</summary>
    public static bool TrySetPrivacyMode(AppConfig config, bool enabled, bool restoreOnExit = true)
    {
        // Enabling can fail, in which case it returns false and leaves config untouched; disabling
        // always returns true.
        if (enabled)
        {
            if (!CanEnablePrivacy(config))
            {
                // Logs the reason key from LocalLlmAvailability, or "unavailable" when that key is
                // null.
                AppLogger.Info("Privacy blocked — " + (LocalLlmAvailability.PrivacyBlockReasonKey(config) ?? "unavailable"));
                return false;
            }

            ApplyPrivacy(config);
            return true;
        }

        ExitPrivacy(config, restoreOnExit);
        return true;
    }

    /// <summary>
    /// Any id other than privacy exits with restore on, so Apply(config, "off") also re-applies a
    /// saved snapshot when one exists.
    /// </summary>
    public static void Apply(AppConfig config, string presetId)
    {
        var normalized = ContextPresetId.Normalize(presetId);
        TrySetPrivacyMode(config, string.Equals(normalized, "privacy", StringComparison.Ordinal), true);
    }

    /// <summary>
    /// Returns true only when privacy was active and had to be turned off; it returns false both
    /// when privacy is inactive and when the settings still fit, and in the latter case the
    /// contract is re-applied. Exiting here passes restore false, so the saved snapshot is dropped
    /// instead of being applied.
    /// </summary>
    public static bool ReconcilePrivacyWithConfig(AppConfig config)
    {
        if (!IsPrivacyActive(config))
            return false;

        if (!ViolatesPrivacyContract(config))
        {
            EnsurePrivacyContract(config);
            return false;
        }

        AppLogger.Info("Privacy auto-off — settings conflict with Privacy contract");
        ExitPrivacy(config, restore: false);
        return true;
    }

    public static void EnsureConstraints(AppConfig config)
    {
        if (!IsPrivacyActive(config))
            return;

        ViolatesPrivacyContract(config);
        EnsurePrivacyContract(config);
    }

    /// <summary>
    /// WhisperOnly allows only the raw tone, no refine or translate, and a non-local backend.
    /// Full requires the local backend.
    /// </summary>
    public static bool ViolatesPrivacyContract(AppConfig config)
    {
        // An inactive preset never counts as a violation.
        if (!IsPrivacyActive(config))
            return false;

        var mode = LocalLlmAvailability.GetPrivacyPresetMode(config);
        // A mode that cannot support privacy counts as a violation, so ReconcilePrivacyWithConfig
        // turns privacy off.
        if (mode is PrivacyPresetMode.Unavailable or PrivacyPresetMode.NeedsGemma)
            return true;

        // The cloud_light speed profile breaks privacy whatever the mode is.
        if (WhisperProfileDefaults.IsCloudLight(config.Engine.Asr.Performance.SpeedProfile))
            return true;

        // Privacy keeps audio local.
        if (AsrEnginePolicy.RequiresGeminiCloudTranscription(config))
            return true;

        // WhisperOnly breaks if the normalized style is not raw, if refine or translate is on, or
        // if the backend is local.
        if (mode == PrivacyPresetMode.WhisperOnly)
        {
            if (!string.Equals(ConfigNormalizer.NormalizeAiStyle(config.Ai.Style), "raw", StringComparison.Ordinal))
                return true;
            if (config.Ai.RefineEnabled)
                return true;
            if (config.Ai.TranslateEnabled)
                return true;
            if (AiBackendMode.IsLocal(config))
                return true;
        }

        // A WhisperOnly config that passed the checks above reaches this line and returns false,
        // because only Full requires the local backend.
        return mode == PrivacyPresetMode.Full && !AiBackendMode.IsLocal(config);
    }

    private static void ApplyPrivacy(AppConfig config)
    {
        // The snapshot is taken before any setting changes, so it holds the user's pre-privacy
        // values for ExitPrivacy.
        SaveRestoreSnapshot(config);

        config.Output.ActiveContextPresetId = "privacy";
        config.Output.ContextPresetModified = false;

        AiFeature.SetAiEnabled(config, true);
        AiFeature.SetTranslateEnabled(config, false);

        // The mode is read after AI is switched on and translate is switched off, so it reflects
        // those changes.
        var mode = LocalLlmAvailability.GetPrivacyPresetMode(config);
        config.Engine.Asr.Performance.SpeedProfile = "accurate";
        WhisperProfileDefaults.ApplyAccurateDecodeDefaults(config.Engine.Asr.Performance);

        // Full keeps the current style and forces the local backend; WhisperOnly forces the raw
        // tone and moves a local backend to cloud.
        if (mode == PrivacyPresetMode.Full)
        {
            config.Ai.Backend = "local";
            RefinePrompts.ApplyDictationTone(config, config.Ai.Style);
        }
        else
        {
            RefinePrompts.ApplyDictationTone(config, "raw");
            if (AiBackendMode.IsLocal(config))
                config.Ai.Backend = "cloud";
        }

        // The contract runs both before and after AsrEnginePolicy.Enforce, so the privacy values
        // win over anything Enforce changes.
        EnsurePrivacyContract(config);
        AsrEnginePolicy.Enforce(config);
        EnsurePrivacyContract(config);
    }

    private static void ExitPrivacy(AppConfig config, bool restore)
    {
        // The snapshot is read before PrivacyRestore is cleared just below, otherwise it would be
        // lost.
        var snapshot = config.Output.PrivacyRestore;

        config.Output.ActiveContextPresetId = "off";
        config.Output.ContextPresetModified = false;
        config.Output.PrivacyRestore = null;

        // These cloud defaults are applied whether or not restore is requested; the snapshot's
        // speed profile and backend are not put back, only its style, refine and translate values.
        config.Engine.Asr.Performance.SpeedProfile = "cloud_light";
        WhisperProfileDefaults.ApplyDecodeDefaults(config.Engine.Asr.Performance);
        config.Ai.Backend = "cloud";
        AiFeature.SetAiEnabled(config, true);

        if (restore && snapshot is not null)
        {
            RefinePrompts.ApplyDictationTone(config, snapshot.AiStyle);
            AiFeature.SetRefineEnabled(config, snapshot.RefineEnabled);
            AiFeature.SetTranslateEnabled(config, snapshot.TranslateEnabled);
            // A raw style turns refine off even when the snapshot had refine on; this runs after
            // SetRefineEnabled, so it has the last word.
            if (string.Equals(ConfigNormalizer.NormalizeAiStyle(snapshot.AiStyle), "raw", StringComparison.Ordinal))
                AiFeature.SetRefineEnabled(config, false);
        }

        AsrEnginePolicy.Enforce(config);
        HardwareSuggestionService.EnsureCloudBackendIfLocalDisallowed(config);
    }

    private static void SaveRestoreSnapshot(AppConfig config)
    {
        // The style is stored already normalized, so ExitPrivacy's check for "raw" compares like
        // with like.
        config.Output.PrivacyRestore = new PrivacyRestoreSnapshot
        {
            SpeedProfile = config.Engine.Asr.Performance.SpeedProfile,
            AiBackend = config.Ai.Backend,
            AiStyle = ConfigNormalizer.NormalizeAiStyle(config.Ai.Style),
            RefineEnabled = config.Ai.RefineEnabled,
            TranslateEnabled = config.Ai.TranslateEnabled
        };
    }

    /// <summary>
    /// Does nothing when privacy is inactive or the mode cannot support it; otherwise it pushes the
    /// mode's values again, so repeated calls give the same result.
    /// </summary>
    private static void EnsurePrivacyContract(AppConfig config)
    {
        if (!IsPrivacyActive(config))
            return;

        var mode = LocalLlmAvailability.GetPrivacyPresetMode(config);
        if (mode is PrivacyPresetMode.Unavailable or PrivacyPresetMode.NeedsGemma)
            return;

        config.Engine.Asr.Performance.SpeedProfile = "accurate";
        AiFeature.SetTranslateEnabled(config, false);

        if (mode == PrivacyPresetMode.WhisperOnly)
        {
            RefinePrompts.ApplyDictationTone(config, "raw");
            if (AiBackendMode.IsLocal(config))
                config.Ai.Backend = "cloud";
        }
        else if (mode == PrivacyPresetMode.Full)
        {
            config.Ai.Backend = "local";
            RefinePrompts.ApplyDictationTone(config, config.Ai.Style);
        }

        // Enforce may change the speed profile and backend, so the steps below re-assert the
        // privacy values afterward.
        AsrEnginePolicy.Enforce(config);

        // A cloud_light profile left by Enforce is kept; any other profile is set back to
        // accurate.
        if (!WhisperProfileDefaults.IsCloudLight(config.Engine.Asr.Performance.SpeedProfile))
            config.Engine.Asr.Performance.SpeedProfile = "accurate";

        // After Enforce, Full goes back to the local backend only when CanUseLocalBackend allows
        // it.
        if (mode == PrivacyPresetMode.Full && LocalLlmAvailability.CanUseLocalBackend(config))
            config.Ai.Backend = "local";

        if (mode == PrivacyPresetMode.WhisperOnly)
            RefinePrompts.ApplyDictationTone(config, "raw");
    }

}
