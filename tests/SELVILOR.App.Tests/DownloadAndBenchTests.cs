/*
 * Runs ParallelFileDownloader against an in-process HTTP server, then covers the hardware bench's
 * tier rules, how stored bench results drive settings suggestions, the bootstrap progress
 * percentages and the UI throttle. Each download test gives LoopbackServer a handler, usually
 * ServeRanges, which serves one byte array. It answers HEAD, plain GET and "bytes=a-b" Range
 * requests, and logs every Range header into a queue that the test reads afterwards. The server
 * runs each request on its own task, so parallel range requests really overlap. The bench and
 * suggestion tests only build AppConfig objects and call the services on them, except where an
 * engine or model has to sit in the data root.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using SELVILOR.App.Config;
using SELVILOR.App.Services;
using SELVILOR.App.UI;

namespace SELVILOR.App.Tests;

/// <summary>
/// The model downloader against a loopback server of the test's own, the bench and tier rules, and
/// the bootstrap progress and its UI throttle. The data root (logs, engines, models) points at a
/// temp folder, as in DataRootTests, hence the collection.
/// </summary>
[Collection("DataRoot")]
public sealed class DownloadAndBenchTests : TempDataRoot
{
    public DownloadAndBenchTests() : base("root")
    {
    }

    [Fact]
    public async Task A_server_serving_ranges_is_read_in_parallel_ranges_into_the_whole_file()
    {
        // 4 << 20 is 4,194,304 bytes, and the extra 1,234 make 4,195,538, which is not a whole
        // number of MiB.
        var content = RandomBytes((4 << 20) + 1234);
        // Handlers run on parallel tasks, so the log of Range headers needs a thread-safe
        // collection.
        var ranges = new ConcurrentQueue<string>();
        using var server = new LoopbackServer(ctx => ServeRanges(ctx, content, ranges, shortBodies: false));
        var destination = Path.Combine(_temp, "model.bin");
        var progress = new MaxProgress();

        // The size is asked for first and must match the byte array exactly before any download
        // starts.
        Assert.Equal<long?>(content.Length, await ParallelFileDownloader.TryGetContentLengthAsync(server.Url, CancellationToken.None));
        await ParallelFileDownloader.DownloadAsync(server.Url, destination, progress, CancellationToken.None);

        Assert.Equal(content, File.ReadAllBytes(destination));
        // After a successful download nothing may be left under the name with PartialSuffix added.
        Assert.False(File.Exists(destination + ParallelFileDownloader.PartialSuffix));
        // MaxProgress keeps the highest count reported, so this checks that the reported bytes end
        // at the full length.
        Assert.Equal((long)content.Length, progress.Max);
        // The one-byte probe, then four ranges that together cover the file.
        Assert.Contains("bytes=0-0", ranges);
        // HEAD and range-less GETs are never logged, so the five entries are Range requests only.
        Assert.Equal(5, ranges.Count);
    }

    [Fact]
    public async Task A_body_shorter_than_announced_is_refused_and_leaves_no_file()
    {
        var content = RandomBytes((2 << 20) + 10);
        // With shortBodies every range longer than one byte gets half its bytes, while
        // Content-Length still matches what is sent.
        using var server = new LoopbackServer(ctx => ServeRanges(ctx, content, new ConcurrentQueue<string>(), shortBodies: true));
        var destination = Path.Combine(_temp, "short.bin");

        // The shortfall shows only against the Content-Range the server announced: a range
        // "bytes=0-99" brings 50 bytes and must be rejected.
        await Assert.ThrowsAsync<IOException>(
            () => ParallelFileDownloader.DownloadAsync(server.Url, destination, null, CancellationToken.None));

        // Neither the finished nor the partial file may survive a refused download.
        Assert.False(File.Exists(destination));
        Assert.False(File.Exists(destination + ParallelFileDownloader.PartialSuffix));
    }

    [Fact]
    public async Task The_local_model_comes_from_the_configured_model_host_and_a_file_under_its_floor_is_refused()
    {
        // Every request path is recorded to prove which URL the bootstrap built from the
        // configured host.
        var paths = new ConcurrentQueue<string>();
        // The same 2 MiB body is served for any path; the test name has it fall under the model's
        // size floor.
        var content = RandomBytes(2 << 20);
        using var server = new LoopbackServer(ctx =>
        {
            paths.Enqueue(ctx.Request.Url.AbsolutePath);
            ServeRanges(ctx, content, new ConcurrentQueue<string>(), shortBodies: false);
        });
        var config = new AppConfig();
        config.Engine.ModelHost = server.Url.Replace("model.bin", "");

        // The download succeeds at the HTTP level, but the file is too small, so the bootstrap
        // throws instead of keeping it.
        await Assert.ThrowsAsync<InvalidOperationException>(() => LocalLlmBootstrap.EnsureModelByIdAsync(config, config.Ai.LocalModel));

        Assert.NotEmpty(paths);
        // Each request, probes included, went to the catalog's DownloadPath for the configured
        // LocalModel under that host.
        Assert.All(paths, path => Assert.Equal("/" + LocalLlmModelCatalog.GetDefinition(config.Ai.LocalModel).DownloadPath, path));
        // A refused download must not leave the model counted as ready.
        Assert.False(LocalLlmModelCatalog.IsModelReady(config));
    }

    [Fact]
    public async Task A_failing_status_is_refused_and_gives_no_size()
    {
        // The handler only sets 404; LoopbackServer closes the response with no body.
        using var server = new LoopbackServer(ctx => ctx.Response.StatusCode = 404);
        var destination = Path.Combine(_temp, "missing.bin");

        // A failing status gives no size at all rather than the error body's length.
        Assert.Null(await ParallelFileDownloader.TryGetContentLengthAsync(server.Url, CancellationToken.None));
        // The download surfaces the status as HttpRequestException and creates no destination
        // file.
        await Assert.ThrowsAsync<HttpRequestException>(
            () => ParallelFileDownloader.DownloadAsync(server.Url, destination, null, CancellationToken.None));
        Assert.False(File.Exists(destination));
    }

    [Fact]
    public void The_tier_follows_the_bench_phases()
    {
        // Positional arguments: the first two false and no third value give weak, even though the
        // result is complete.
        Assert.Equal("weak", new HardwareBenchService.BenchResult(false, false, null, false, IsComplete: true).Tier);
        // A third value of true lifts the tier to strong.
        Assert.Equal("strong", new HardwareBenchService.BenchResult(true, true, true, false, IsComplete: true).Tier);
        // A third value of false gives medium.
        Assert.Equal("medium", new HardwareBenchService.BenchResult(true, true, false, false, IsComplete: true).Tier);
        // The fourth flag set with no third value also gives medium.
        Assert.Equal("medium", new HardwareBenchService.BenchResult(true, true, null, true, IsComplete: true).Tier);
        // An incomplete result is unknown whatever the other values are.
        Assert.Equal("unknown", new HardwareBenchService.BenchResult(true, true, null, false, IsComplete: false).Tier);
    }

    [Fact]
    public void A_stored_bench_keeps_the_local_ai_result_and_a_pending_one_leaves_the_tier_unknown()
    {
        var config = new AppConfig();
        // Storing an incomplete result records tier "unknown" and no local AI tier, and marks the
        // second phase as pending.
        HardwareProbeService.StoreBenchResult(config, new HardwareBenchService.BenchResult(true, true, null, false, IsComplete: false));
        Assert.Equal("unknown", config.Engine.Hardware.DetectedTier);
        Assert.Null(config.Engine.Hardware.LocalAiBenchTier);
        Assert.True(HardwareBenchState.IsGemmaBenchPending(config.Engine.Hardware));
        Assert.False(HardwareBenchService.HasCompleteBenchResult(config));

        // The fourth flag is stored as "not_measured" and keeps the detected tier at medium.
        HardwareProbeService.StoreBenchResult(config, new HardwareBenchService.BenchResult(true, true, null, true, IsComplete: true));
        Assert.Equal("medium", config.Engine.Hardware.DetectedTier);
        Assert.Equal("not_measured", config.Engine.Hardware.LocalAiBenchTier);
        Assert.True(HardwareBenchService.HasCompleteBenchResult(config));

        // A measured local AI result of false is stored as "medium".
        HardwareProbeService.StoreBenchResult(config, new HardwareBenchService.BenchResult(true, true, false, false, IsComplete: true));
        Assert.Equal("medium", config.Engine.Hardware.LocalAiBenchTier);

        // Both the detected tier and the local AI tier become "strong" once the third value is
        // true.
        HardwareProbeService.StoreBenchResult(config, new HardwareBenchService.BenchResult(true, true, true, false, IsComplete: true));
        Assert.Equal("strong", config.Engine.Hardware.DetectedTier);
        Assert.Equal("strong", config.Engine.Hardware.LocalAiBenchTier);
    }

    [Fact]
    public async Task Without_the_engines_the_bench_finds_no_gpu_and_is_complete()
    {
        // The fresh temp data root holds no engines, so the GPU phase cannot succeed and the bench
        // ends at weak.
        var bench = await HardwareProbeService.ProbeBenchAsync(new AppConfig());

        Assert.False(bench.WhisperGpuOk);
        Assert.True(bench.IsComplete);
        Assert.Equal("weak", bench.Tier);
    }

    [Fact]
    public async Task Without_the_model_the_gemma_phase_is_pending_after_opt_in_and_not_measured_otherwise()
    {
        var config = new AppConfig();
        // The first phase is marked as passed, so only the second phase is left to decide the
        // result.
        config.Engine.Hardware.WhisperGpuProbeOk = true;

        config.Ai.LocalLlmOptIn = true;
        // With opt-in but no model file, the phase cannot run and stays pending, so the result is
        // not complete.
        var pending = await HardwareBenchService.CompletePendingGemmaBenchAsync(config);
        Assert.False(pending.IsComplete);

        config.Ai.LocalLlmOptIn = false;
        // Without opt-in the phase is skipped, the result is complete with the not-measured flag,
        // and the tier is medium, as in the fourth tier case above.
        var notMeasured = await HardwareBenchService.CompletePendingGemmaBenchAsync(config);
        Assert.True(notMeasured.IsComplete);
        Assert.True(notMeasured.GemmaNotMeasured);
        Assert.Equal("medium", notMeasured.Tier);
    }

    [Fact]
    public async Task The_stand_in_engine_bundle_installs_and_the_gemma_phase_measures_through_it()
    {
        // The bundle as the build lays it: the launcher exe and llama-server-impl.dll, which passes
        // the installer's size floor by its content.
        var bundle = Path.Combine(_temp, "bundle");
        // The bundle folder needs its llama subfolder before files are copied into it.
        Directory.CreateDirectory(EngineBundle.LlamaDir(bundle));
        var output = AiStepsTests.StandInOutput("llama-server");
        // Every exe and dll of the llama-server test build output is copied into the bundle's
        // llama folder.
        foreach (var file in Directory.GetFiles(output, "*.exe").Concat(Directory.GetFiles(output, "*.dll")))
            File.Copy(file, Path.Combine(EngineBundle.LlamaDir(bundle), Path.GetFileName(file)));
        // Installs from the bundle into the engines folder of the temp data root without the
        // Vulkan variant, then checks that the engine counts as ready.
        await LlamaBundleInstaller.EnsureAsync(LocalLlmBootstrap.EnginesDir, bundle, preferVulkan: false, vcRuntimeDir: _temp);
        Assert.True(LocalLlmBootstrap.IsEngineReady());

        var config = new AppConfig();
        config.Ai.LocalLlmOptIn = true;
        config.Engine.Hardware.WhisperGpuProbeOk = true;
        Directory.CreateDirectory(AppPaths.Models);
        // SetLength makes the new model file exactly MinBytes long without writing content, which
        // is just enough to pass the size floor.
        using (var model = File.Create(LocalLlmModelCatalog.GetModelPath(config)))
            model.SetLength(LocalLlmModelCatalog.GetDefinition(config.Ai.LocalModel).MinBytes);

        // llama-server -m <model>: /health, then one answer whose usage counts its tokens.
        var bench = await HardwareBenchService.CompletePendingGemmaBenchAsync(config);

        // A complete result with a working local AI reaches strong because the first phase was
        // marked ok above.
        Assert.Equal((true, true, "strong"), (bench.IsComplete, bench.LocalAiOk, bench.Tier));
    }

    [Fact]
    public void Suggestions_apply_once_per_tier_suggest_no_cloud_under_privacy_and_skip_a_user_override()
    {
        var config = new AppConfig();
        config.Ai.Backend = "local";
        config.Engine.Asr.Performance.SpeedProfile = "accurate";
        // True means the weak tier's suggestions were applied: a cloud AI backend, the cloud_light
        // speed profile and the CPU ASR backend, with the applied tier recorded.
        Assert.True(HardwareSuggestionService.ApplyForTierOnce(config, "weak"));
        Assert.Equal(("cloud", "cloud_light", "cpu", "weak"),
            (config.Ai.Backend, config.Engine.Asr.Performance.SpeedProfile, config.Engine.Asr.Backend,
                config.Engine.Hardware.SuggestionsAppliedForTier));

        // The same tier again changes nothing.
        config.Ai.Backend = "local";
        // SuggestionsAppliedForTier already says weak, so nothing is applied and the backend reset
        // above stays "local".
        Assert.False(HardwareSuggestionService.ApplyForTierOnce(config, "weak"));
        Assert.Equal("local", config.Ai.Backend);
        // An unknown tier never triggers suggestions.
        Assert.False(HardwareSuggestionService.ApplyForTierOnce(config, "unknown"));

        // Under Privacy no cloud transcription is suggested; the threads still follow the tier.
        var privacy = new AppConfig();
        // The "privacy" context preset blocks cloud transcription suggestions.
        privacy.Output.ActiveContextPresetId = "privacy";
        privacy.Engine.Asr.Performance.SpeedProfile = "accurate";
        HardwareSuggestionService.ApplyForTier(privacy, "strong");
        // The speed profile keeps "accurate", while the thread share follows the strong tier to
        // 75.
        Assert.Equal(("accurate", 75), (privacy.Engine.Asr.Performance.SpeedProfile, privacy.Engine.Asr.Performance.ThreadPercent));

        // A user who overrode the suggestions keeps their settings after a new bench.
        var overridden = new AppConfig();
        overridden.Engine.Hardware.UserOverrodeSuggestions = true;
        overridden.Ai.Backend = "local";
        // The weak tier is still stored, but the user's backend choice survives and no applied
        // tier is recorded.
        HardwareProbeService.StoreBenchResult(overridden, new HardwareBenchService.BenchResult(false, false, null, false, IsComplete: true));
        Assert.Equal(("weak", "local"), (overridden.Engine.Hardware.DetectedTier, overridden.Ai.Backend));
        Assert.Null(overridden.Engine.Hardware.SuggestionsAppliedForTier);
    }

    [Fact]
    public async Task Bootstrap_progress_spreads_the_planned_steps_by_size_and_only_completion_reaches_100()
    {
        var percents = new List<int>();
        // Every status the progress emits adds its percent to the list, in order.
        var progress = new BootstrapDownloadProgress(status => percents.Add(status.Percent));
        // The two planned steps set the weights that the later steps are measured against.
        progress.PlanWhisperEngine();
        progress.PlanWhisperModel();

        // The plan totals 954 MB. Once the engine step ends, 120 / 954 is 12.6 %, shown as 12, so
        // the percent is truncated rather than rounded.
        await progress.RunStepAsync((_, _) => Task.CompletedTask, contentLength: null, CancellationToken.None);
        // The step's own size is 1000, so 500 bytes is half the model: (120 + 417) / 954 is 56.3
        // %, shown as 56.
        await progress.RunStepAsync((bytes, _) =>
        {
            bytes.Report(500);
            return Task.CompletedTask;
        }, contentLength: 1000, CancellationToken.None);
        // When the last planned step ends, the percent shows 99; only ReportComplete emits 100.
        progress.ReportComplete();

        // 120 MB engine and 834 MB model: the engine is 12 %, half the model brings 56 %.
        Assert.Equal(new[] { 0, 12, 56, 99, 100 }, percents);
    }

    [Fact]
    public void The_ui_throttle_holds_back_updates_within_the_interval_and_hands_on_the_newest()
    {
        // Updates are held back for 200 ms after the last one that passed.
        var throttle = new BootstrapUiThrottle(200);

        // The first status always passes because nothing has passed yet.
        Assert.True(throttle.ShouldUpdate(Status(10), force: false));
        // This one arrives within the interval, so it is held as pending instead.
        Assert.False(throttle.ShouldUpdate(Status(20), force: false));
        var newest = Status(30);
        // A newer status replaces the held one; only the latest is kept.
        Assert.False(throttle.ShouldUpdate(newest, force: false));
        // TakePending hands over the held status once and clears it, so the next call returns
        // null.
        Assert.Same(newest, throttle.TakePending());
        Assert.Null(throttle.TakePending());

        // Forced and final statuses always pass.
        Assert.True(throttle.ShouldUpdate(Status(40), force: true));
        Assert.True(throttle.ShouldUpdate(Status(100), force: false));

        // Once the interval has passed, a status passes and supersedes one held before it.
        Assert.False(throttle.ShouldUpdate(Status(50), force: false));
        // Sleeping 300 ms outlasts the 200 ms interval that began when the 100 % status passed.
        Thread.Sleep(300);
        Assert.True(throttle.ShouldUpdate(Status(60), force: false));
        // The status that passed replaced the 50 % one that was held, so nothing remains pending.
        Assert.Null(throttle.TakePending());
    }

    /// <summary>
    /// Builds a Model-phase status with a fixed message key, for the throttle tests.
    /// </summary>
    private static BootstrapStatus Status(int percent) => new(BootstrapPhase.Model, percent, "bootstrap_downloading");

    private static byte[] RandomBytes(int count)
    {
        var bytes = new byte[count];
        // A fixed seed makes the content the same on every run.
        new Random(7).NextBytes(bytes);
        return bytes;
    }

    /// <summary>Answers HEAD with the size and "Range: bytes=a-b" with 206; short bodies send half of each range.</summary>
    private static void ServeRanges(HttpListenerContext ctx, byte[] content, ConcurrentQueue<string> ranges, bool shortBodies)
    {
        var range = ctx.Request.Headers["Range"];
        // The full size is set before the HEAD check, so HEAD reports it; ranged answers overwrite
        // it below.
        ctx.Response.ContentLength64 = content.Length;
        if (ctx.Request.HttpMethod == "HEAD")
            return;
        // A GET without Range gets the whole body with the default 200 status.
        if (range is null)
        {
            ctx.Response.OutputStream.Write(content, 0, content.Length);
            return;
        }

        ranges.Enqueue(range);
        // Only the closed form "bytes=a-b" is parsed; for the probe "bytes=0-0", from and to are 0
        // and the length is 1.
        var match = Regex.Match(range, @"bytes=(\d+)-(\d+)");
        long from = long.Parse(match.Groups[1].Value), to = long.Parse(match.Groups[2].Value);
        var length = to - from + 1;
        // Only ranges longer than one byte are halved, so the one-byte probe still gets its byte;
        // "bytes=100-199" sends 50 of 100.
        var sent = shortBodies && length > 1 ? length / 2 : length;
        ctx.Response.StatusCode = 206;
        ctx.Response.AddHeader("Content-Range", $"bytes {from}-{to}/{content.Length}");
        // Content-Length states the bytes actually sent, so only Content-Range shows that a short
        // body falls short.
        ctx.Response.ContentLength64 = sent;
        // The int casts hold because test content stays far below 2 GB.
        ctx.Response.OutputStream.Write(content, (int)from, (int)sent);
    }

    /// <summary>Synchronous, unlike Progress&lt;T&gt;, so the last report has arrived when the download returns.</summary>
    private sealed class MaxProgress : IProgress<long>
    {
        /// <summary>
        /// Parallel range tasks may report at the same time, so the value is only read and written
        /// through Interlocked.
        /// </summary>
        private long _max;

        public long Max => Interlocked.Read(ref _max);

        public void Report(long value)
        {
            // Compare-and-swap loop: a value no larger than the current maximum returns at once;
            // otherwise the swap repeats until no other report changed the value in between.
            long current;
            do
            {
                current = Interlocked.Read(ref _max);
                if (value <= current)
                    return;
            }
            while (Interlocked.CompareExchange(ref _max, value, current) != current);
        }
    }

    /// <summary>An HttpListener on 127.0.0.1 and a free port, answering each request with the handler.</summary>
    private sealed class LoopbackServer : IDisposable
    {
        private readonly HttpListener _listener = new();

        public LoopbackServer(Action<HttpListenerContext> handle)
        {
            // Port 0 lets the OS pick a free port; the probe listener is stopped again so that
            // HttpListener can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            // Url points at model.bin, but the prefix is the root, so a request for any path on
            // that port reaches the handler.
            Url = $"http://127.0.0.1:{port}/model.bin";
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            // The accept loop runs in the background for the server's lifetime; its task is
            // deliberately not awaited.
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try
                    {
                        // Once Dispose closes the listener, this call throws, and the catch ends
                        // the loop.
                        ctx = await _listener.GetContextAsync();
                    }
                    catch (Exception)
                    {
                        return;
                    }

                    // Each request gets its own task, so parallel range requests are answered at
                    // the same time.
                    _ = Task.Run(() =>
                    {
                        try
                        {
                            handle(ctx);
                        }
                        finally
                        {
                            // The response is closed even when the handler throws, so the client
                            // is never left waiting.
                            ctx.Response.Close();
                        }
                    });
                }
            });
        }

        public string Url { get; }

        /// <summary>
        /// Closing the listener stops accepting and ends the background loop.
        /// </summary>
        public void Dispose() => _listener.Close();
    }
}
