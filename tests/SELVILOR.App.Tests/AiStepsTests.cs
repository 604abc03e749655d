using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using NAudio.Wave;
using SELVILOR.App.Config;
using SELVILOR.App.Services;

namespace SELVILOR.App.Tests;

/// <summary>
/// The AI steps' rules: joining streamed pieces, the translate guard, the profanity cleanup and the
/// English fixups, LocalLlmChatClient against the stand-in llama-server (stubs/llama-server,
/// built here when its exe is missing), and PipelineRunner with the stand-in engines: a local
/// refine, and Privacy keeping the cloud steps from being called. Each test has its own data root,
/// since the client starts the server from its engines folder and the log writes there.
/// </summary>
[Collection("DataRoot")]
public sealed class AiStepsTests : TempDataRoot
{
    public override void Dispose()
    {
        LocalLlmWarmHost.Shutdown();
        LocalLlmChatClient.ResetShared();
        Environment.SetEnvironmentVariable("SELVILOR_WHISPER_STUB_TEXT", null);
        base.Dispose();
    }

    [Fact]
    public void Streamed_pieces_join_with_one_space_at_each_junction()
    {
        var local = new StringBuilder();
        foreach (var delta in new[] { " Hello", " world", "  again", "!" })
            StreamTextAccumulator.AppendLocalDelta(local, delta);
        Assert.Equal("Hello world again!", local.ToString());

        // Cloud chunks: a space after sentence punctuation, none inside a word split across chunks.
        var cloud = new StringBuilder();
        foreach (var chunk in new[] { "Good morning,", "Mr. Tay", "lor." })
            StreamTextAccumulator.ApplyChunk(cloud, chunk, insertWordSpaces: true, collapseJunctionSpaces: true);
        Assert.Equal("Good morning, Mr. Taylor.", cloud.ToString());
    }

    [Fact]
    public void The_reasoning_filter_finds_a_close_tag_split_across_pieces_and_gives_back_the_held_tail()
    {
        var filter = new LlmReasoningStreamFilter();
        var pieces = new[] { "<think>plan", "ning</thi", "nk>Hello", " <|channel>thought", "x<chan", "nel|>and a < b" };

        Assert.Equal("Hello and a < b", string.Concat(pieces.Select(filter.Push)) + filter.Flush());
    }

    [Fact]
    public void Translate_guard_refuses_Hungarian_and_lets_English_with_Hungarian_names_pass()
    {
        Assert.True(TranslateOutputGuard.LooksLikeHungarianOutput("Szia, hogy vagy? Holnap nem tudok menni, mert beteg vagyok."));
        Assert.Throws<InvalidOperationException>(
            () => TranslateOutputGuard.RejectIfHungarianOutput("Küldd el a csehországi címet, kérlek."));
        // Neither its common words nor its accented ones alone reach a quarter; together they do.
        Assert.True(TranslateOutputGuard.LooksLikeHungarianOutput("Holnap reggel megyek a piacra. veszek almát és kenyeret."));

        Assert.False(TranslateOutputGuard.LooksLikeHungarianOutput(
            "Hello, Mr. Szabó! You got the fabric samples I sent yesterday, right? Dóri will call you."));
        TranslateOutputGuard.RejectIfHungarianOutput("Send the Czech address.");
    }

    [Fact]
    public async Task Profanity_left_in_the_output_is_cut_out_when_no_local_model_can_rewrite_it()
    {
        var config = new AppConfig(); // cloud backend: no local rewrite, the words are cut out

        Assert.Equal("I'm so done with this.",
            await LocalLlmProfanityCleanup.CleanAsync("I'm so fucking done with this shit.", "en", "friendly", config, default));
        Assert.Equal("Nagyon elegem van.",
            await LocalLlmProfanityCleanup.CleanAsync("Nagyon elegem van, bazmeg.", "hu", "friendly", config, default));
        Assert.Equal("A szarvas szép.",
            await LocalLlmProfanityCleanup.CleanAsync("A szarvas szép.", "hu", "friendly", config, default));
    }

    [Fact]
    public void English_fixups_drop_the_label_and_quotes_fix_i_and_casual_forms_outside_raw()
    {
        Assert.Equal("I think I'm going to be late, i.e. after noon.",
            EnglishRefineFixups.ApplyText("Output: \"i think i'm gonna be late, i.e. after noon.\"", "friendly"));
        Assert.Equal("I wanna go.", EnglishRefineFixups.ApplyText("i wanna go.", "raw"));

        // Deltas: each is fixed on its own, with the previous piece's last character as left context.
        var ctx = new EnglishRefineContext("business");
        var joined = string.Concat(new[] { "so", " i", " think", "ing of it", " we", " gotta", " go" }
            .Select(d => EnglishRefineFixups.ApplyDelta(d, ctx)));
        Assert.Equal("so I thinking of it we got to go", joined);
    }

    [Fact]
    public async Task Chat_client_starts_the_stand_in_server_loads_the_model_and_streams_the_answer()
    {
        var config = new AppConfig();
        config.Ai.Backend = AiBackendMode.Local;
        InstallStandInLlamaServer();
        Directory.CreateDirectory(AppPaths.Models);
        File.WriteAllBytes(LocalLlmModelCatalog.GetModelPath(config), Array.Empty<byte>());

        var client = await LocalLlmChatClient.GetSharedAsync(config, default);
        Assert.True(LocalLlmChatClient.IsSharedRunning);
        Assert.True(LocalLlmChatClient.IsModelLoaded(config.Ai.LocalModel));

        var pieces = new List<string>();
        var prompt = LocalLlmPrompts.BuildRefine("szia   hogy vagy ma", "hu", "friendly");
        await foreach (var piece in client.StreamChatAsync(prompt, config, default, null, LocalLlmChatOptions.ForRefine(19, "hu", "friendly")))
            pieces.Add(piece);

        Assert.True(pieces.Count > 1, "the answer should come in pieces");
        Assert.Equal("Szia hogy vagy ma.", string.Concat(pieces));

        await LocalLlmChatClient.UnloadModelAsync();
        Assert.False(LocalLlmChatClient.IsModelLoaded());
        Assert.True(LocalLlmChatClient.IsSharedRunning);
    }

    [Fact]
    public async Task A_dictation_with_a_local_style_is_refined_by_the_stand_in_llama_server_and_pasted()
    {
        Environment.SetEnvironmentVariable("SELVILOR_WHISPER_STUB_TEXT", "szia   hogy vagy ma");
        var config = StandInWhisperConfig();
        config.Ai.Backend = AiBackendMode.Local;
        config.Ai.LocalLlmOptIn = true;
        RefinePrompts.ApplyDictationTone(config, "friendly");
        var hw = config.Engine.Hardware;
        (hw.DetectedTier, hw.LocalAiBenchTier, hw.WhisperGpuProbeOk, hw.RuntimeProfile, hw.LastProbeUtc) =
            ("strong", "strong", true, "dedicated", DateTimeOffset.UtcNow);
        InstallStandInLlamaServer();
        // The program only checks the model's size: a sparse file of the catalog's minimum.
        Directory.CreateDirectory(AppPaths.Models);
        using (var model = File.Create(LocalLlmModelCatalog.GetModelPath(config)))
            model.SetLength(LocalLlmModelCatalog.GetDefinition(config.Ai.LocalModel).MinBytes);
        Assert.True(LocalLlmWarmRules.IsLocalLlmEnabled(config));

        // The router start failed while the engine was missing; the next policy pass starts it.
        File.Delete(Path.Combine(LocalLlmBootstrap.EnginesDir, "llama-server.exe"));
        LocalLlmWarmHost.ApplyPolicy(config);
        await Task.Delay(300);
        InstallStandInLlamaServer();
        LocalLlmWarmHost.ApplyPolicy(config);
        for (var i = 0; i < 100 && !LocalLlmWarmHost.IsRunning; i++)
            await Task.Delay(100);
        Assert.True(LocalLlmWarmHost.IsRunning);

        await new PipelineRunner().RunAsync(HuProfile, SpeechWav(), config, null, CancellationToken.None);

        Assert.True(LocalLlmChatClient.IsModelLoaded(config.Ai.LocalModel));
        var last = LastDictationResultStore.TryLoad()!;
        Assert.Equal(("Szia, hogy vagy ma.", "local"), (last.Text, last.AiBackend));
        Assert.Equal(last.Text, ClipboardText());
    }

    [Fact]
    public async Task Privacy_keeps_cloud_light_and_the_cloud_translation_from_being_called()
    {
        Environment.SetEnvironmentVariable("SELVILOR_WHISPER_STUB_TEXT", "Szia, hogy vagy?");
        var calls = 0;
        using var server = new HttpListener();
        var port = FreePort();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                var ctx = await server.GetContextAsync();
                Interlocked.Increment(ref calls);
                ctx.Response.Close();
            }
        });
        // Behind the licence gate: a key the test stores, so only Privacy stands between the
        // steps and the server.
        UserLicenseStore.SaveKey("TEST-KEY");
        var config = StandInWhisperConfig();
        config.Api.BaseUrl = $"http://127.0.0.1:{port}";
        config.Output.ActiveContextPresetId = "privacy";
        var wav = SpeechWav();

        config.Engine.Asr.Performance.SpeedProfile = WhisperProfileDefaults.CloudLight;
        await Assert.ThrowsAsync<PrivacyCloudBlockedException>(
            () => new PipelineRunner().RunAsync(HuProfile, wav, config, null, CancellationToken.None));

        // The translation needs the cloud here (no local AI): the transcript is pasted with a notice.
        config.Engine.Asr.Performance.SpeedProfile = WhisperProfileDefaults.Accurate;
        var runner = new PipelineRunner();
        var notices = new List<string>();
        runner.UserNotice += notices.Add;
        var translate = new ProfileHotkeyBinding { Id = CloudLightModes.TranslateHuEn, AsrLanguage = "hu" };
        await runner.RunAsync(translate, wav, config, null, CancellationToken.None, silenceAlreadyTrimmed: true);

        Assert.Single(notices);
        Assert.Equal("Szia, hogy vagy?", LastDictationResultStore.TryLoad()!.Text);
        Assert.Equal(0, calls);
    }

    private static readonly ProfileHotkeyBinding HuProfile = new() { Id = CloudLightModes.DictateHu, AsrLanguage = "hu" };

    /// <summary>The stand-in whisper-cli with an empty model where the runner looks, local Whisper, no Hunspell pass.</summary>
    private static AppConfig StandInWhisperConfig()
    {
        var config = new AppConfig();
        var models = Path.Combine(AppPaths.DataRoot, "whisper-models");
        Directory.CreateDirectory(models);
        File.WriteAllBytes(Path.Combine(models, $"ggml-{config.Engine.Asr.Model}.bin"), Array.Empty<byte>());
        config.Engine.Asr.ModelsDir = models;
        config.Engine.Asr.WhisperCli = Path.Combine(StandInOutput("whisper-cli"), "whisper-cli.exe");
        config.Engine.Asr.Performance.SpeedProfile = WhisperProfileDefaults.Accurate;
        config.Output.GeminateCorrectionEnabled = false;
        return config;
    }

    /// <summary>Two seconds of a 220 Hz tone, which the stand-in whisper-cli hears as speech.</summary>
    private static string SpeechWav()
    {
        var path = Path.Combine(AppPaths.DataRoot, "speech.wav");
        using var writer = new WaveFileWriter(path, new WaveFormat(16000, 16, 1));
        var samples = Enumerable.Range(0, 32000).Select(i => 0.5f * (float)Math.Sin(2 * Math.PI * 220 * i / 16000)).ToArray();
        writer.WriteSamples(samples, 0, samples.Length);
        return path;
    }

    private static string ClipboardText()
    {
        var text = "";
        var thread = new Thread(() => text = Clipboard.GetText());
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        return text;
    }

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>The stand-in engine's exe and its llama-server-impl.dll, into the data root's engines folder.</summary>
    private static void InstallStandInLlamaServer()
    {
        var engines = LocalLlmBootstrap.EnginesDir;
        Directory.CreateDirectory(engines);
        var output = StandInOutput("llama-server");
        foreach (var file in Directory.GetFiles(output, "*.exe").Concat(Directory.GetFiles(output, "*.dll")))
            File.Copy(file, Path.Combine(engines, Path.GetFileName(file)), overwrite: true);
    }

    /// <summary>The build output of a stand-in under stubs/, built here when its exe is missing.</summary>
    internal static string StandInOutput(string name)
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "SELVILOR.App.csproj")))
            dir = dir.Parent;
        Assert.NotNull(dir);

        var project = Path.Combine(dir!.FullName, "stubs", name);
        var output = Path.Combine(project, "bin", "Debug", "net48");
        var exe = Path.Combine(output, name + ".exe");
        if (!File.Exists(exe))
        {
            using var build = Process.Start(new ProcessStartInfo("dotnet", $"build \"{project}\" -nologo -v q") { UseShellExecute = false })!;
            build.WaitForExit();
        }

        Assert.True(File.Exists(exe), "stand-in not built: " + exe);
        return output;
    }
}
