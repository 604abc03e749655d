using System.Diagnostics;
using SELVILOR.App.Config;
using SELVILOR.App.Services;

namespace SELVILOR.App.Tests;

/// <summary>
/// The AI steps' rules: joining streamed pieces, the translate guard, the profanity cleanup and the
/// English fixups, and LocalLlmChatClient against the stand-in llama-server (stubs/llama-server,
/// built here when its exe is missing). Each test has its own data root, since the client starts
/// the server from its engines folder and the log writes there.
/// </summary>
[Collection("DataRoot")]
public sealed class AiStepsTests : IDisposable
{
    private readonly IDataRootStore _savedStore = DataRootSettings.Store;
    private readonly string _temp = Path.Combine(Path.GetTempPath(), "selvilor-tests-" + Guid.NewGuid().ToString("N"));

    public AiStepsTests()
    {
        DataRootSettings.Store = new DataRootSettings.PointerFileStore(Path.Combine(_temp, "pointer", "data-root.txt"));
        AppPaths.ConfigureDataRoot(Path.Combine(_temp, "data"));
    }

    public void Dispose()
    {
        LocalLlmChatClient.ResetShared();
        DataRootSettings.Store = _savedStore;
        if (Directory.Exists(_temp))
            Directory.Delete(_temp, recursive: true);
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
    public void Translate_guard_refuses_Hungarian_and_lets_English_with_Hungarian_names_pass()
    {
        Assert.True(TranslateOutputGuard.LooksLikeHungarianOutput("Szia, hogy vagy? Holnap nem tudok menni, mert beteg vagyok."));
        Assert.Throws<InvalidOperationException>(
            () => TranslateOutputGuard.RejectIfHungarianOutput("Küldd el a csehországi címet, kérlek."));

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
        var engines = LocalLlmBootstrap.EnginesDir;
        Directory.CreateDirectory(engines);
        File.Copy(StandInLlamaServer(), Path.Combine(engines, "llama-server.exe"), overwrite: true);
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

    private static string StandInLlamaServer()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "SELVILOR.App.csproj")))
            dir = dir.Parent;
        Assert.NotNull(dir);

        var project = Path.Combine(dir!.FullName, "stubs", "llama-server");
        var exe = Path.Combine(project, "bin", "Debug", "net48", "llama-server.exe");
        if (!File.Exists(exe))
        {
            using var build = Process.Start(new ProcessStartInfo("dotnet", $"build \"{project}\" -nologo -v q") { UseShellExecute = false })!;
            build.WaitForExit();
        }

        Assert.True(File.Exists(exe), "stand-in llama-server not built: " + exe);
        return exe;
    }
}
