using System.Text.RegularExpressions;
using NAudio.Wave;
using SELVILOR.App.Localization;

namespace SELVILOR.App.Services;

/// <summary>
/// Checks around a cloud light request: a recording with no speech is not uploaded, and an answer
/// in which the model talks to the user as an assistant is not pasted as the dictation.
/// </summary>
internal static class CloudLightSpeechGuard
{
    private const int MinRecordingMs = 300;

    /// <summary>Below this peak (of full scale) the recording holds no speech, only room noise.</summary>
    private const float MinSpeechPeak = 0.02f;

    /// <summary>
    /// An assistant's reply rather than a dictated text: it presents "the transcript" or "your text"
    /// ("Sure, here is…", „Természetesen, íme a…”) or speaks as an AI model.
    /// </summary>
    private static readonly Regex MetaAssistantReply = new(
        @"^\W*(?:(?:sure|certainly|of course|absolutely|okay|ok)\W+)?here(?:'s| is| are) (?:the|your) (?:\w+ )?" +
        @"(?:transcri|translat|text|rewrit|polish|refin|clean|version)" +
        @"|^\W*(?:(?:természetesen|persze|rendben|szívesen)\W+)?(?:íme|itt van|itt találod|itt találja) a (?:\w+ )?" +
        @"(?:szöveg|leirat|átír|javít|fordítás|változat)" +
        @"|\bas an ai\b|\bas a language model\b|\bi can(?:'t|not) (?:help|assist) with\b" +
        @"|mesterséges intelligenciaként|nyelvi modellként",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static void EnsureHasSpeech(string wavPath)
    {
        double durationMs;
        using (var reader = new WaveFileReader(wavPath))
            durationMs = reader.TotalTime.TotalMilliseconds;

        if (durationMs < MinRecordingMs)
            throw new InvalidOperationException(Lang.T("error_recording_too_short"));

        var (peak, _) = AudioWavAnalyzer.MeasureWindow(wavPath, 0, (long)Math.Ceiling(durationMs));
        if (peak < MinSpeechPeak)
        {
            AppLogger.Info($"Cloud Light: no speech in the recording (peak {peak:F4}) — not uploaded");
            throw new InvalidOperationException(Lang.T("error_no_speech_detected"));
        }
    }

    public static void RejectIfMetaAssistantReply(string text)
    {
        if (!MetaAssistantReply.IsMatch(text))
            return;

        AppLogger.Warn($"Cloud Light: the answer reads as an assistant reply ({text.Length} chars) — rejected");
        throw new InvalidOperationException(Lang.T("error_cloud_gemini_blocked"));
    }
}
