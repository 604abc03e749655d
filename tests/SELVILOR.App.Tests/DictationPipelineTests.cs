/*
 * Runs the dictation path end to end on WAV files the test generates: the length and level
 * readers, the hallucination filters, WhisperRunner and PipelineRunner, and redo and re-paste.
 * Transcription goes through the stubs/whisper-cli program. The text the tests expect back is set
 * in SELVILOR_WHISPER_STUB_TEXT and cleared in Dispose. TempDataRoot gives each test its own data
 * root, and the DataRoot collection keeps these tests from running alongside others that swap the
 * root. Clipboard reads happen on a separate STA thread.
 */
using System.Diagnostics;
using NAudio.Wave;
using SELVILOR.App.Audio;
using SELVILOR.App.Config;
using SELVILOR.App.Localization;
using SELVILOR.App.Services;

namespace SELVILOR.App.Tests;

/// <summary>
/// The recording → transcription → delivery path on generated WAVs: durations and levels, the
/// hallucination rules, WhisperRunner and PipelineRunner (with redo and re-paste) against the
/// stand-in engine (stubs/whisper-cli, built here when its exe is missing). Each test has its own
/// data root, since the runner, the stores and the log write there.
/// </summary>
[Collection("DataRoot")]
public sealed class DictationPipelineTests : TempDataRoot
{
    /// <summary>
    /// This rate is used for every generated WAV; sample counts and the sine phase are computed
    /// from it.
    /// </summary>
    private const int Rate = 16000;

    public override void Dispose()
    {
        // Clearing the variable stops a transcript set by one test from leaking into a later one
        // through the process environment.
        Environment.SetEnvironmentVariable("SELVILOR_WHISPER_STUB_TEXT", null);
        base.Dispose();
    }

    [Fact]
    public void WavDuration_reads_the_length_from_the_header_and_gives_zero_for_a_non_wav()
    {
        // 1.5 s at 16000 Hz is 24000 samples, and the duration is compared to three decimals.
        Assert.Equal(1.5, WavDuration.Seconds(Wav("speech.wav", (1.5, 0.5f))), 3);

        var notWav = Path.Combine(_temp, "not.wav");
        File.WriteAllText(notWav, "not a wav");
        // A file that is not a WAV gives 0 instead of throwing.
        Assert.Equal(0, WavDuration.Seconds(notWav));
    }

    [Fact]
    public async Task The_recorder_keeps_the_recording_it_flushed_when_it_stops()
    {
        var config = new AppConfig();
        using var recorder = new AudioRecorder();
        // Records for about 300 ms. StopCaptureOnly and then FlushToDiskAsync must leave more than
        // 1000 bytes on disk.
        recorder.Start(config, "kept", null, Stopwatch.GetTimestamp());
        await Task.Delay(300);
        recorder.StopCaptureOnly();
        await recorder.FlushToDiskAsync();
        var flushed = new FileInfo(recorder.CurrentPath!).Length;
        Assert.True(flushed > 1000);
        recorder.Stop();
        // Stop afterwards must neither truncate nor rewrite the flushed file.
        Assert.Equal(flushed, new FileInfo(recorder.CurrentPath!).Length);
    }

    [Fact]
    public void AudioWavAnalyzer_measures_only_the_window_asked_for()
    {
        // One second of silence is followed by one second of a 0.5 sine.
        var wav = Wav("half.wav", (1.0, 0f), (1.0, 0.5f));

        var (silentPeak, silentRms) = AudioWavAnalyzer.MeasureWindow(wav, 0, 1000);
        var (loudPeak, loudRms) = AudioWavAnalyzer.MeasureWindow(wav, 1000, 2000);

        Assert.Equal(0f, silentPeak);
        Assert.Equal(0f, silentRms);
        Assert.InRange(loudPeak, 0.49f, 0.51f);
        // For a sine of amplitude A, the RMS is A/√2: here 0.5/1.414 ≈ 0.354, hence the 0.34–0.37
        // range. The peak sits near 0.5.
        Assert.InRange(loudRms, 0.34f, 0.37f);
        // A window past the 2 s end measures as silence rather than an error.
        Assert.Equal((0f, 0f), AudioWavAnalyzer.MeasureWindow(wav, 5000, 6000));
    }

    [Theory]
    [InlineData("Thanks for watching!")]
    [InlineData("Köszönöm a figyelmet.")]
    [InlineData("Feliratok: Amara.org közösség")]
    [InlineData("[Music]")]
    [InlineData("(zene)")]
    public void Known_hallucination_phrases_credits_and_sound_tags_are_recognised(string text)
        => Assert.True(TranscriptHallucinationFilter.IsKnownHallucinationPhrase(text));

    [Theory]
    [InlineData("Holnap tízkor találkozunk az irodában.")]
    [InlineData("Thank you for the report, I will read it tonight.")]
    [InlineData("")]
    public void Ordinary_dictation_is_not_taken_for_a_hallucination(string text)
        => Assert.False(TranscriptHallucinationFilter.IsKnownHallucinationPhrase(text));

    [Fact]
    public void The_gate_drops_a_known_phrase_over_silence_and_keeps_the_speech()
    {
        var wav = Wav("mixed.wav", (1.0, 0.5f), (1.0, 0f));
        // Segment times are in milliseconds, matching the WAV: the first segment covers the sine,
        // the second the silent half.
        var segments = new[]
        {
            new WhisperSegment(0, 1000, "Holnap tízkor találkozunk.", 0.9f),
            new WhisperSegment(1000, 2000, "Köszönöm a figyelmet.", 0.9f),
        };

        var result = HallucinationGate.FilterSegments(segments, wav, "hu");

        Assert.Equal(GateRejectReason.None, result.RejectReason);
        // Only the phrase that lies over silence is dropped; the speech text is returned alone
        // with no reject reason.
        Assert.Equal("Holnap tízkor találkozunk.", result.Text);
    }

    [Fact]
    public void The_gate_rejects_a_decode_loop_as_unclear()
    {
        var wav = Wav("loop.wav", (2.0, 0.5f));
        // One segment repeating the same two words is rejected as a whole, even though the audio
        // under it is loud.
        var segments = new[] { new WhisperSegment(0, 2000, "és akkor és akkor és akkor és akkor", 0.9f) };

        Assert.Equal(GateRejectReason.UnclearRecording, HallucinationGate.FilterSegments(segments, wav, "hu").RejectReason);
    }

    [Fact]
    public void Raw_style_drops_hesitations_and_keeps_like_where_it_is_a_word()
    {
        // um and the comma-bounded like are removed along with one of their commas, while like it
        // stays as a verb.
        Assert.Equal("So, then I like it, a lot.", RawSpeechFillerCleanup.Apply("So, um, then I like it, like, a lot.", "en"));
    }

    [Fact]
    public async Task WhisperRunner_gives_the_stand_in_transcript_for_speech_and_nothing_for_silence()
    {
        const string transcript = "Szia, ez egy próba. Második mondat.";
        Environment.SetEnvironmentVariable("SELVILOR_WHISPER_STUB_TEXT", transcript);
        var config = StandInEngineConfig();
        var profile = new ProfileHotkeyBinding { Id = CloudLightModes.DictateHu, AsrLanguage = "hu" };
        var runner = new WhisperRunner();

        // The speech file has half a second of silence, two seconds of sine, then half a second of
        // silence. The all-silent file gets an empty string back.
        var speech = await runner.TranscribeAsync(Wav("speech.wav", (0.5, 0f), (2.0, 0.5f), (0.5, 0f)), profile, config, CancellationToken.None);
        var silence = await runner.TranscribeAsync(Wav("silence.wav", (2.0, 0f)), profile, config, CancellationToken.None);

        Assert.Equal(transcript, speech);
        Assert.Equal("", silence);
    }

    private static readonly ProfileHotkeyBinding HuProfile = new() { Id = CloudLightModes.DictateHu, AsrLanguage = "hu" };

    [Fact]
    public async Task Speech_is_delivered_with_the_fixups_and_the_dictionary_on_the_clipboard_and_as_the_last_result()
    {
        // Unpunctuated Hungarian plus a lower-case name shows three steps in one output: the comma
        // before hogy, the split of mégegyszer and the dictionary swap.
        Environment.SetEnvironmentVariable("SELVILOR_WHISPER_STUB_TEXT", "Azt mondta hogy mégegyszer jön a szelvilor.");
        UserDictionary.Save([new UserDictionaryEntry { From = "szelvilor", To = "SELVILOR", Match = "whole_word", Case = "smart", Language = "all" }]);

        await new PipelineRunner().RunAsync(HuProfile, Wav("speech.wav", (0.5, 0f), (2.0, 0.5f), (0.5, 0f)), LocalWhisperConfig(), null, CancellationToken.None);

        const string expected = "Azt mondta, hogy még egyszer jön a SELVILOR.";
        Assert.Equal(expected, ClipboardText());
        var last = LastDictationResultStore.TryLoad();
        // The stored result names the profile and reports backend none, matching a config with no
        // AI step.
        Assert.Equal((expected, "dictate_hu", "none"), (last!.Text, last.ProfileId, last.AiBackend));
    }

    [Fact]
    public async Task Silence_gives_the_empty_transcript_message_and_no_last_result()
    {
        // An all-silent recording makes RunAsync throw InvalidOperationException with the
        // localised empty-transcript text.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            new PipelineRunner().RunAsync(HuProfile, Wav("silence.wav", (2.0, 0f)), LocalWhisperConfig(), null, CancellationToken.None));

        Assert.Equal(Lang.T("error_empty_transcript"), error.Message);
        // A failed run leaves no last result behind.
        Assert.False(LastDictationResultStore.HasContent());
    }

    [Fact]
    public async Task Redo_runs_the_kept_recording_again_and_repaste_puts_the_last_text_back_on_the_clipboard()
    {
        Environment.SetEnvironmentVariable("SELVILOR_WHISPER_STUB_TEXT", "Hello there.");
        var config = LocalWhisperConfig();
        var en = new ProfileHotkeyBinding { Id = CloudLightModes.DictateEn, AsrLanguage = "en" };
        await new PipelineRunner().RunAsync(HuProfile, Wav("session.wav", (2.0, 0.5f)), config, null, CancellationToken.None);
        // As SessionManager does after each fresh recording.
        LastRecordingStore.Keep(Path.Combine(_temp, "session.wav"), config.Output.KeepLastRecording);

        // Check returns null when redo is possible and hands out the kept recording through its
        // out parameter.
        Assert.Null(RedoAvailability.Check(config, out var recording));
        // The redo runs under the English profile, so the stored last result now names dictate_en.
        await new PipelineRunner().RunAsync(en, recording!.WavPath, config, null, CancellationToken.None);
        Assert.Equal("dictate_en", LastDictationResultStore.TryLoad()!.ProfileId);

        // The clipboard is overwritten first, so only RepasteAsync can put the stored text back.
        await PasteService.SetClipboardTextAsync("something else");
        await LastDictationActions.RepasteAsync(config);
        Assert.Equal("Hello there.", ClipboardText());
    }

    /// <summary>The stand-in engine under the local Whisper profile (not cloud light), no AI step, no Hunspell pass.</summary>
    private AppConfig LocalWhisperConfig()
    {
        var config = StandInEngineConfig();
        config.Engine.Asr.Performance.SpeedProfile = WhisperProfileDefaults.Accurate;
        config.Output.GeminateCorrectionEnabled = false;
        return config;
    }

    private static string ClipboardText()
    {
        string text = "";
        // The Windows Forms clipboard needs an STA thread, so the read runs on a new one, and Join
        // waits for the text.
        var thread = new Thread(() => text = Clipboard.GetText());
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        return text;
    }

    /// <summary>The stand-in engine by its absolute path and an empty model file where the runner looks for it.</summary>
    private AppConfig StandInEngineConfig()
    {
        var config = new AppConfig();
        var models = Path.Combine(_temp, "models");
        Directory.CreateDirectory(models);
        // A zero-byte file named after the configured model lets the model lookup succeed; the
        // program under stubs does the transcribing.
        File.WriteAllBytes(Path.Combine(models, $"ggml-{config.Engine.Asr.Model}.bin"), Array.Empty<byte>());
        config.Engine.Asr.ModelsDir = models;
        config.Engine.Asr.WhisperCli = StandInWhisperCli();
        return config;
    }

    private static string StandInWhisperCli()
    {
        // Walks up from the test output folder to the directory holding SELVILOR.App.csproj, then
        // looks for stubs/whisper-cli beneath it.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "SELVILOR.App.csproj")))
            dir = dir.Parent;
        Assert.NotNull(dir);

        var project = Path.Combine(dir!.FullName, "stubs", "whisper-cli");
        var exe = Path.Combine(project, "bin", "Debug", "net48", "whisper-cli.exe");
        // dotnet build runs only when the net48 Debug exe is missing. Whether the build produced
        // it is decided by the File.Exists assertion below.
        if (!File.Exists(exe))
        {
            using var build = Process.Start(new ProcessStartInfo("dotnet", $"build \"{project}\" -nologo -v q") { UseShellExecute = false })!;
            build.WaitForExit();
        }

        Assert.True(File.Exists(exe), "stand-in whisper-cli not built: " + exe);
        return exe;
    }

    /// <summary>A 16 kHz 16-bit mono WAV of (seconds, amplitude) parts: a 220 Hz sine, or silence at 0.</summary>
    private string Wav(string name, params (double Seconds, float Amplitude)[] parts)
    {
        Directory.CreateDirectory(_temp);
        var path = Path.Combine(_temp, name);
        using var writer = new WaveFileWriter(path, new WaveFormat(Rate, 16, 1));
        // n keeps counting across parts, so the sine stays in phase where one part ends and the
        // next begins.
        long n = 0;
        foreach (var (seconds, amplitude) in parts)
        {
            // Truncates seconds × 16000 to whole samples; 0.5 s gives 8000.
            var count = (int)(seconds * Rate);
            var samples = new float[count];
            for (int i = 0; i < count; i++, n++)
                samples[i] = amplitude * (float)Math.Sin(2 * Math.PI * 220 * n / Rate);
            writer.WriteSamples(samples, 0, count);
        }

        return path;
    }
}
