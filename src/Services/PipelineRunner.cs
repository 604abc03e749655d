/*
 * Turns one recorded WAV into delivered text and a saved last result, by one of three paths: a
 * single cloud call that transcribes and finishes the text, a local transcription followed by an
 * optional AI refine, or a transcription followed by a translation. RunAsync first prepares the
 * audio, which may be silence-trimmed, and measures its length, then picks the path from the
 * cloud-light setting, the profile id and the Privacy gate. Each path reports overlay phases
 * through the progress sink, records timings into ProcessingEtaEstimator, hands the text to
 * TextDelivery and saves what was delivered. PrivacyCloudGate decides whether Privacy refuses the
 * run outright, drops an AI step, or lets a local AI step run.
 */
using SELVILOR.App.Config;
using SELVILOR.App.Localization;
using System.Diagnostics;

namespace SELVILOR.App.Services;

public sealed class PipelineRunner
{
    /// <summary>
    /// Each runner creates its own Whisper, refine, translate and cloud-light service objects and
    /// reuses them for every run.
    /// </summary>
    private readonly WhisperRunner _whisper = new();
    private readonly AiRefineService _refine = new();
    private readonly AiTranslateService _translate = new();
    private readonly GeminiCloudLightService _cloudLight = new();

    /// <summary>
    /// Raised only when Privacy skips the translation step, so the user learns why a transcript
    /// arrived instead of English text.
    /// </summary>
    public event Action<string>? UserNotice;

    /// <summary>
    /// The cloud-light check comes before the profile check, so with cloud light enabled even a
    /// translate profile goes through RunCloudLightAsync. Pass silenceAlreadyTrimmed when the
    /// caller has already trimmed the file, so it is not trimmed a second time.
    /// </summary>
    public async Task RunAsync(
        ProfileHotkeyBinding profile,
        string wavPath,
        AppConfig config,
        IProgress<string>? progress,
        CancellationToken ct,
        bool silenceAlreadyTrimmed = false)
    {
        // The prepared audio is disposed only when RunAsync returns or throws, after every await
        // below, so the path it exposes stays usable for the whole pipeline.
        using var prepared = silenceAlreadyTrimmed
            ? RecordingSilenceTrimmer.PreparedTranscriptionAudio.UseOriginal(wavPath)
            : RecordingSilenceTrimmer.Prepare(wavPath);
        wavPath = prepared.PathToUse;

        // Measured on the prepared file, so ETA samples relate to the audio actually transcribed;
        // the cloud-light path ignores this value and uses the duration from its own timing.
        var audioSeconds = WavDuration.Seconds(wavPath);

        if (CloudLightFeature.IsEnabled(config))
        {
            // Unlike the translate and refine steps, a cloud-light run under Privacy has no local
            // fallback, so it fails with PrivacyCloudBlockedException instead of degrading.
            if (PrivacyCloudGate.BlocksCloud(config))
            {
                AppLogger.Warn("Privacy gate: cloud transcription profile active under Privacy — blocked");
                throw new PrivacyCloudBlockedException();
            }

            await RunCloudLightAsync(profile, wavPath, config, progress, ct);
            return;
        }

        if (DictationProfile.IsTranslate(profile.Id))
        {
            // Translation IS an AI step: Privacy (with no-local on) must not call a cloud.
            // Deliver the Hungarian transcript instead of failing the translate hotkey.
            if (PrivacyCloudGate.BlocksAiStep(config))
            {
                AppLogger.Info("Privacy gate: translate needs cloud — skipped, delivering the transcript");
                UserNotice?.Invoke(Lang.T("notify_privacy_translate_skipped"));
                // allowRefine false keeps this fallback from trying Refine at all, so the result
                // is the prepared raw transcript, saved with aiUsed false.
                await RunDictationAsync(profile, wavPath, config, audioSeconds, progress, ct, allowRefine: false);
                return;
            }

            await RunTranslateHuEnAsync(profile, wavPath, config, audioSeconds, progress, ct);
            return;
        }

        await RunDictationAsync(profile, wavPath, config, audioSeconds, progress, ct);
    }

    /// <summary>
    /// Transcribes with Whisper, then either prepares and delivers the raw transcript or runs the
    /// AI refine and delivers its output; both branches end by saving the delivered text.
    /// </summary>
    private async Task RunDictationAsync(
        ProfileHotkeyBinding profile,
        string wavPath,
        AppConfig config,
        double audioSeconds,
        IProgress<string>? progress,
        CancellationToken ct,
        bool allowRefine = true)
    {
        PipelineProgress.ReportPhase(progress, "overlay_transcribing");
        AppLogger.Info(Lang.T("progress_transcribe"));
        var transcribeSw = Stopwatch.StartNew();
        var text = await _whisper.TranscribeAsync(wavPath, profile, config, ct);
        transcribeSw.Stop();
        ProcessingEtaEstimator.Record(ProcessingPhaseKind.Transcribe, audioSeconds, transcribeSw.Elapsed.TotalSeconds);

        // An empty or whitespace-only transcript stops the run before any delivery or save.
        if (string.IsNullOrWhiteSpace(text))
        {
            throw new InvalidOperationException(Lang.T("error_empty_transcript"));
        }

        AppLogger.Info($"Whisper ok ({text.Length} chars, {transcribeSw.Elapsed.TotalSeconds:F1} s)");

        // Privacy with no local option drops the optional Refine step (still transcribe → deliver).
        var useRefine = allowRefine && AiFeature.IsRefineEnabled(config);
        // Checked only when Refine was wanted; the gate lets a local backend through, so only a
        // refine that would need the cloud is dropped here.
        if (useRefine && PrivacyCloudGate.BlocksAiStep(config))
        {
            AppLogger.Info("Privacy gate: refine needs cloud — skipped, delivering the raw transcript");
            useRefine = false;
        }

        if (!useRefine)
        {
            // Fixups and the user dictionary run inside PrepareRawTranscript, then spacing is
            // normalized last, so dictionary replacements also get consistent sentence spacing.
            var prepared = PrepareRawTranscript(text.Trim(), profile.AsrLanguage, config.Ai.Style,
                config.Output.GeminateCorrectionEnabled);
            var normalized = SentenceSpacing.Normalize(prepared);
            // Both counts feed only the log line, showing how many punctuation-letter collisions
            // normalization removed.
            var beforeSpacing = SentenceSpacing.CountPunctLetterCollisions(prepared);
            var afterSpacing = SentenceSpacing.CountPunctLetterCollisions(normalized);
            AppLogger.Info($"Whisper → fixup → paste: {normalized.Length} chars, " +
                $"összeérés raw={beforeSpacing} prepared={afterSpacing}");
            // The raw text is wrapped as a one-chunk stream, while the AI branches use
            // DeliverFullTextAsync.
            var delivered = await TextDelivery.DeliverFromStreamAsync(
                config,
                SentenceToTarget.SingleChunk(normalized, ct),
                ct);
            await SaveLastResultAsync(delivered.Trim(), profile, config, aiUsed: false, ct);
            return;
        }

        PipelineProgress.ReportPhase(progress, "overlay_ai_processing");
        AppLogger.Info(Lang.T("progress_refine"));
        var refineSw = Stopwatch.StartNew();
        try
        {
            // Warm-up sits inside the try so OnLocalAiActivityCompleted in finally runs even when
            // warm-up, refine or delivery throws or is cancelled.
            await LocalLlmWarmHost.EnsureWarmBeforeRefineAsync(config, ct).ConfigureAwait(false);

            // The normalized code is used only for the dictionary; TryRefineAsync still receives
            // the profile's language as written.
            var refineLang = RefinePrompts.NormalizeLanguage(profile.AsrLanguage);
            var refined = await _refine.TryRefineAsync(text, profile.AsrLanguage, config, ct);
            // An empty refine result falls back to the trimmed Whisper text, which is still
            // delivered and saved with aiUsed true.
            var processed = string.IsNullOrWhiteSpace(refined) ? text.Trim() : refined.Trim();
            // The dictionary runs when the delivery plan asks for it after a batch refine, and
            // otherwise only when it has entries for this language; at most one of the two calls
            // runs.
            if (PipelineRefineDeliveryPlan.ApplyUserDictionaryAfterBatchRefine(config))
            {
                processed = UserDictionary.Apply(processed, refineLang);
            }
            else if (UserDictionary.HasApplicableEntries(refineLang))
            {
                processed = UserDictionary.Apply(processed, refineLang);
            }

            var delivered = await TextDelivery.DeliverFullTextAsync(
                config,
                SentenceSpacing.Normalize(processed),
                ct);
            refineSw.Stop();
            AppLogger.Info($"Refine delivered: whisper {text.Length} → out {delivered.Length} chars, " +
                $"{refineSw.Elapsed.TotalSeconds:F1} s");
            // refineSw also covers warm-up and delivery, so the learned refine ratio includes
            // them; local and cloud backends are recorded as separate phase kinds because their
            // seed ratios differ.
            ProcessingEtaEstimator.Record(
                AiBackendMode.IsLocal(config) ? ProcessingPhaseKind.RefineLocal : ProcessingPhaseKind.RefineCloud,
                audioSeconds,
                refineSw.Elapsed.TotalSeconds);

            await SaveLastResultAsync(delivered, profile, config, aiUsed: true, ct);
        }
        finally
        {
            LocalLlmWarmHost.OnLocalAiActivityCompleted();
        }
    }

    /// <summary>
    /// Same transcription step as dictation, then the Hungarian transcript is translated by the AI
    /// service and the English result is delivered; any failure after transcription still releases
    /// the local AI in finally.
    /// </summary>
    private async Task RunTranslateHuEnAsync(
        ProfileHotkeyBinding profile,
        string wavPath,
        AppConfig config,
        double audioSeconds,
        IProgress<string>? progress,
        CancellationToken ct)
    {
        PipelineProgress.ReportPhase(progress, "overlay_transcribing");
        AppLogger.Info(Lang.T("progress_transcribe"));
        var transcribeSw = Stopwatch.StartNew();
        var hungarian = await _whisper.TranscribeAsync(wavPath, profile, config, ct);
        transcribeSw.Stop();
        ProcessingEtaEstimator.Record(ProcessingPhaseKind.Transcribe, audioSeconds, transcribeSw.Elapsed.TotalSeconds);

        if (string.IsNullOrWhiteSpace(hungarian))
        {
            throw new InvalidOperationException(Lang.T("error_empty_transcript"));
        }

        AppLogger.Info($"Whisper ok ({hungarian.Length} chars, {transcribeSw.Elapsed.TotalSeconds:F1} s)");
        // Spacing is normalized before translation as well as after it, so the translator gets
        // tidy input and the pasted output follows the same spacing rules.
        var hungarianForTranslate = SentenceSpacing.Normalize(hungarian.Trim());

        PipelineProgress.ReportPhase(progress, "overlay_translation");
        AppLogger.Info(Lang.T("progress_translate"));
        var translateSw = Stopwatch.StartNew();
        try
        {
            await LocalLlmWarmHost.EnsureWarmBeforeRefineAsync(config, ct).ConfigureAwait(false);

            var translated = await _translate.TryTranslateAsync(hungarianForTranslate, config, ct);
            // A missing translation is an error, not a fallback to the Hungarian text, and it
            // throws inside the try so finally still runs.
            if (string.IsNullOrWhiteSpace(translated))
            {
                throw new InvalidOperationException(Lang.T("error_translate_failed"));
            }

            // This check runs before the text is delivered, so a rejected output is never pasted,
            // and the timing record and the save below are skipped.
            TranslateOutputGuard.RejectIfHungarianOutput(translated);
            var delivered = await TextDelivery.DeliverFullTextAsync(
                config,
                SentenceSpacing.Normalize(translated.Trim()),
                ct);
            translateSw.Stop();
            AppLogger.Info($"Translate delivered: {hungarianForTranslate.Length} → out {delivered.Length} chars, " +
                $"{translateSw.Elapsed.TotalSeconds:F1} s");
            ProcessingEtaEstimator.Record(
                AiBackendMode.IsLocal(config) ? ProcessingPhaseKind.TranslateLocal : ProcessingPhaseKind.TranslateCloud,
                audioSeconds,
                translateSw.Elapsed.TotalSeconds);

            // Unlike the refine path, the saved text is normalized again after delivery.
            await SaveLastResultAsync(
                SentenceSpacing.Normalize(delivered.Trim()),
                profile,
                config,
                aiUsed: true,
                ct);
        }
        finally
        {
            LocalLlmWarmHost.OnLocalAiActivityCompleted();
        }
    }

    /// <summary>
    /// One cloud call both transcribes and finishes the text, so there is no separate Whisper phase
    /// and the ETA gets a single CloudLight sample built from the service's own timing.
    /// </summary>
    private async Task RunCloudLightAsync(
        ProfileHotkeyBinding profile,
        string wavPath,
        AppConfig config,
        IProgress<string>? progress,
        CancellationToken ct)
    {
        PipelineProgress.ReportPhase(progress, PipelineProgress.ResolveCloudLightOverlayPhase(profile));
        AppLogger.Info(DictationProfile.IsTranslate(profile.Id) ? Lang.T("progress_translate") : Lang.T("progress_refine"));

        var cloudResult = await _cloudLight.ProcessAsync(wavPath, profile, config, ct);
        var (text, timing) = cloudResult;
        if (string.IsNullOrWhiteSpace(text))
        {
            throw new InvalidOperationException(Lang.T("error_empty_transcript"));
        }

        // Example: AudioDurationMs 8000 and TotalMs 5600 give 8.0 s of audio and 5.6 s of work,
        // which Record turns into a ratio sample of 0.7.
        ProcessingEtaEstimator.Record(
            ProcessingPhaseKind.CloudLight,
            timing.AudioDurationMs / 1000.0,
            timing.TotalMs / 1000.0);

        var isTranslate = DictationProfile.IsTranslate(profile.Id);
        // A translate profile produces English, so its dictionary uses "en" whatever the ASR
        // language is.
        var dictLang = isTranslate ? "en" : RefinePrompts.NormalizeLanguage(profile.AsrLanguage);
        var finished = CloudLightTextFinisher.Prepare(text, profile.AsrLanguage, config.Ai.Style, isTranslate,
            config.Output.GeminateCorrectionEnabled);
        // User dictionary entries always run last.
        finished = UserDictionary.Apply(finished, dictLang);
        var delivered = await TextDelivery.DeliverFullTextAsync(config, finished, ct);
        // aiBackendOverride records this run as cloud, and PossiblyIncomplete from the cloud
        // result is carried into the saved entry.
        await SaveLastResultAsync(delivered.Trim(), profile, config, aiUsed: true, ct,
            aiBackendOverride: "cloud", possiblyIncomplete: cloudResult.PossiblyIncomplete);

        // Total and audio times are converted to seconds, while encode and API times are passed in
        // milliseconds as returned.
        var cloudDetail = Lang.T("notify_cloud_light_done",
            timing.TotalMs / 1000.0,
            timing.AudioDurationMs / 1000.0,
            timing.EncodeMs,
            timing.ApiMs);
        AppLogger.Info(cloudDetail);
        // The summary is sent as a progress message after delivery, not as an overlay phase key.
        progress?.Report(cloudDetail);
    }

    /// <summary>
    /// Filler cleanup runs only for the "raw" style and before the language fixups, so the fixups
    /// see text already stripped of stalls.
    /// </summary>
    private static string PrepareRawTranscript(string text, string asrLanguage, string style, bool enableGeminate)
    {
        if (RefinePrompts.NormalizeStyle(style) == "raw")
        {
            text = RawSpeechFillerCleanup.Apply(text, RefinePrompts.NormalizeLanguage(asrLanguage));
        }

        text = DictationLanguageFixups.Apply(text, asrLanguage, style, enableGeminate);
        // User dictionary entries run last, as on the refine and cloud paths.
        return UserDictionary.Apply(text, RefinePrompts.NormalizeLanguage(asrLanguage));
    }

    /// <summary>
    /// Builds a LastDictationResult from the delivered text and settings and stores it, passing the
    /// cancellation token to the store.
    /// </summary>
    private static Task SaveLastResultAsync(
        string text,
        ProfileHotkeyBinding profile,
        AppConfig config,
        bool aiUsed,
        CancellationToken ct,
        string? aiBackendOverride = null,
        bool possiblyIncomplete = false)
    {
        return LastDictationResultStore.SaveAsync(
            LastDictationResult.Create(text, profile, config, aiUsed, aiBackendOverride, possiblyIncomplete), ct);
    }
}

/// <summary>
/// An AI step (polish, or the HU→EN translation) under Privacy with no local AI would have to call a
/// cloud. Cloud transcription profiles are refused outright with <see cref="PrivacyCloudBlockedException"/>.
/// </summary>
internal static class PrivacyCloudGate
{
    /// <summary>
    /// Any active Privacy preset counts as blocking cloud, whatever the AI backend is.
    /// </summary>
    public static bool BlocksCloud(AppConfig config) => ContextPresetService.IsPrivacyActive(config);

    /// <summary>
    /// Privacy + Local mode: AI runs against the local backend, so Privacy does not block it.
    /// </summary>
    public static bool CanUseLocalAi(AppConfig config) =>
        AiBackendMode.IsLocal(config) && AiBackendMode.AllowsLocal(config);

    /// <summary>An AI step is blocked under Privacy when cloud would be needed — local Privacy is exempt.</summary>
    public static bool BlocksAiStep(AppConfig config) => BlocksCloud(config) && !CanUseLocalAi(config);

    /// <summary>
    /// Returns without effect when Privacy is off; otherwise logs the operation name and throws,
    /// with no exemption for local mode, unlike BlocksAiStep.
    /// </summary>
    public static void ThrowIfBlocked(AppConfig config, string operation)
    {
        if (!BlocksCloud(config))
        {
            return;
        }

        AppLogger.Warn($"Privacy gate: blocked cloud call ({operation})");
        throw new PrivacyCloudBlockedException();
    }
}

/// <summary>
/// Derives from InvalidOperationException, so a catch of that type, which also covers the
/// empty-transcript and translate errors above, catches a Privacy block too; the message comes from
/// the localized resource.
/// </summary>
public sealed class PrivacyCloudBlockedException : InvalidOperationException
{
    public PrivacyCloudBlockedException()
        : base(Lang.T("error_privacy_cloud_blocked"))
    {
    }
}
