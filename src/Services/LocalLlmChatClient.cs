/*
 * Keeps one llama-server router per process and gives callers a client bound to it.
 * EnsureServerAsync starts the server or adopts one already answering on the default port,
 * EnsureModelLoadedAsync then asks the router for the configured model and polls GET /models until
 * it reports loaded, and GetSharedAsync runs both before handing back the client. Two static
 * fields, the current client and the catalog id of its loaded model, are shared by every caller
 * and are read and written only under StateLock. Server start and model load/unload are each
 * serialised by their own semaphore. StreamChatAsync posts a chat request and yields only the
 * visible text of the streamed answer, and ResetShared stops and forgets everything.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json;
using SELVILOR.App.Config;

namespace SELVILOR.App.Services;

/// <summary>
/// The one shared local llama-server, run as a router: started from the engines folder with
/// --models-dir on the models folder, it loads and unloads the configured GGUF model on request
/// (POST /models/load, /models/unload, state in GET /models) and answers OpenAI-style chat
/// completions, streamed as server-sent events ("data: {json}" lines, then "data: [DONE]").
/// </summary>
internal sealed class LocalLlmChatClient
{
    /// <summary>No client-wide timeout: a stream lasts as long as the answer; each short request gets its own.</summary>
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };
    /// <summary>
    /// Applied per call through a linked token in ReadModelStatusAsync and PostModelAsync, because
    /// the shared client itself never times out; the health probe uses its own 2 s.
    /// </summary>
    private static readonly TimeSpan ShortRequestTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Both wait loops sleep this long between checks, so a server or model is polled about four
    /// times a second.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Serialises starting or adopting the server, so two callers that both find no server do not
    /// each start one.
    /// </summary>
    private static readonly SemaphoreSlim ServerGate = new(1, 1);
    /// <summary>
    /// Serialises load and unload, so one caller's unload never runs in the middle of another's
    /// load.
    /// </summary>
    private static readonly SemaphoreSlim ModelGate = new(1, 1);
    /// <summary>
    /// Guards _shared and _loadedModelId, which IsModelLoaded and IsSharedRunning read without
    /// holding either semaphore.
    /// </summary>
    private static readonly object StateLock = new();
    private static LocalLlmChatClient? _shared;
    /// <summary>
    /// Stored as the normalised catalog id, not as the router's model name; null means nothing is
    /// known to be loaded.
    /// </summary>
    private static string? _loadedModelId;

    /// <summary>Null for a server that was already running and was adopted rather than started.</summary>
    private readonly Process? _process;
    /// <summary>
    /// The last 20 non-blank lines of the server's stdout and stderr; locked on itself because the
    /// output events arrive on other threads.
    /// </summary>
    private readonly Queue<string> _recentOutput = new();

    private LocalLlmChatClient(string baseUrl, Process? process)
    {
        BaseUrl = baseUrl;
        _process = process;
    }

    public string BaseUrl { get; }

    public static bool IsSharedRunning
    {
        get
        {
            lock (StateLock)
                return _shared is { IsAlive: true };
        }
    }

    private bool IsAlive
    {
        get
        {
            try
            {
                // An adopted server has no process to watch, so it always counts as alive; a
                // process object that can no longer report its state counts as dead.
                return _process is null || !_process.HasExited;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }
    }

    /// <summary>Without an id: whether any model is loaded; with one: whether that model is.</summary>
    public static bool IsModelLoaded(string? modelId = null)
    {
        lock (StateLock)
        {
            if (_shared is not { IsAlive: true } || _loadedModelId is null)
                return false;
            // The given id is normalised first, matching the form in which _loadedModelId is
            // stored.
            return modelId is null || _loadedModelId == LocalLlmModelCatalog.NormalizeId(modelId);
        }
    }

    /// <summary>The running server with the configured model loaded, started and loaded as needed.</summary>
    public static async Task<LocalLlmChatClient> GetSharedAsync(AppConfig config, CancellationToken ct)
    {
        // May still throw if ResetShared clears the client between the load finishing and this
        // read.
        await EnsureModelLoadedAsync(config, ct).ConfigureAwait(false);
        lock (StateLock)
            return _shared ?? throw new InvalidOperationException("llama-server is not running.");
    }

    /// <summary>
    /// Starts the server unless it runs. When something already answers /health on the port (for
    /// example a server left behind by an earlier run), <paramref name="preferLoaded"/> adopts it
    /// together with the model it may have loaded; otherwise a new server starts on a free port.
    /// </summary>
    public static async Task EnsureServerAsync(AppConfig config, CancellationToken ct, bool preferLoaded = false)
    {
        await ServerGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Checked again inside the gate, so a caller that waited behind a successful start
            // returns here instead of starting a second server.
            if (IsSharedRunning)
                return;

            // A server that died is forgotten before a new one starts.
            ResetShared();

            var port = LocalLlmDefaults.Port;
            // The default port is tried first; something healthy there is either adopted or
            // avoided, never started over.
            if (await IsHealthyAsync(BaseUrlFor(port), ct).ConfigureAwait(false))
            {
                if (preferLoaded)
                {
                    var adopted = new LocalLlmChatClient(BaseUrlFor(port), null);
                    // Only the configured model is looked for; if the adopted router holds another
                    // one, _loadedModelId stays null and the next load is not preceded by an
                    // unload.
                    var loaded = await adopted.FindLoadedModelAsync(config, ct).ConfigureAwait(false);
                    lock (StateLock)
                    {
                        _shared = adopted;
                        _loadedModelId = loaded;
                    }

                    AppLogger.Info($"Local LLM: adopted the llama-server already running on port {port} (model loaded: {loaded ?? "none"}).");
                    return;
                }

                // Without preferLoaded the busy default port is left alone and a new server gets a
                // free port instead.
                port = FindFreePort();
            }

            var client = Start(config, port);
            try
            {
                // If the new server exits or times out, it is killed before the exception goes on,
                // so _shared never points at a process that failed to start.
                await client.WaitUntilHealthyAsync(ct).ConfigureAwait(false);
            }
            catch
            {
                client.Stop();
                throw;
            }

            // Published only after /health answered, so other callers never see a server that is
            // still booting.
            lock (StateLock)
                _shared = client;
            AppLogger.Info($"Local LLM: llama-server router ready on port {port}.");
        }
        finally
        {
            ServerGate.Release();
        }
    }

    /// <summary>
    /// Loads the configured model (unloading another one first) and waits until the router reports
    /// it loaded, at most the model's ServerStartupTimeoutSeconds.
    /// </summary>
    public static async Task EnsureModelLoadedAsync(AppConfig config, CancellationToken ct)
    {
        var modelId = LocalLlmModelCatalog.NormalizeId(config.Ai.LocalModel);
        // Fast path without any gate; the check is repeated under ModelGate below, because another
        // caller may finish loading while this one waits.
        if (IsModelLoaded(modelId))
            return;

        // preferLoaded is true here so a server left running with the configured model is reused
        // without a reload.
        await EnsureServerAsync(config, ct, preferLoaded: true).ConfigureAwait(false);

        await ModelGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (IsModelLoaded(modelId))
                return;

            LocalLlmChatClient client;
            string? previous;
            lock (StateLock)
            {
                // Client and previous model are taken in one snapshot, so the steps below work
                // against the same server even if the shared state changes meanwhile.
                client = _shared ?? throw new InvalidOperationException("llama-server is not running.");
                previous = _loadedModelId;
            }

            var path = LocalLlmModelCatalog.GetModelPath(modelId);
            // Checked before anything is unloaded, so a missing file leaves the previous model in
            // place.
            if (!File.Exists(path))
                throw new FileNotFoundException("The local LLM model file is missing.", path);

            if (previous is not null)
            {
                using var unload = await client.PostModelAsync("/models/unload", ModelName(previous), ct).ConfigureAwait(false);
                // Cleared right after the unload, so a failed load below leaves the state as
                // "nothing loaded" rather than naming the old model.
                lock (StateLock)
                    _loadedModelId = null;
            }

            var name = ModelName(modelId);
            AppLogger.Info($"Local LLM: loading {name}…");
            using (var load = await client.PostModelAsync("/models/load", name, ct).ConfigureAwait(false))
            {
                // 400 means the router already has the model loading or loaded; the wait below
                // settles which.
                if (!load.IsSuccessStatusCode && load.StatusCode != HttpStatusCode.BadRequest)
                    throw new InvalidOperationException($"llama-server could not load {name}: HTTP {(int)load.StatusCode}");
            }

            // Each model's own startup timeout applies, because large models take longer to load.
            var timeout = TimeSpan.FromSeconds(LocalLlmModelCatalog.GetDefinition(modelId).ServerStartupTimeoutSeconds);
            await client.WaitUntilModelLoadedAsync(name, timeout, ct).ConfigureAwait(false);
            lock (StateLock)
            {
                // If the server was reset or replaced during the wait, the id is not recorded
                // against a server that did not load it.
                if (ReferenceEquals(_shared, client))
                    _loadedModelId = modelId;
            }

            AppLogger.Info($"Local LLM: {name} loaded.");
        }
        finally
        {
            ModelGate.Release();
        }
    }

    /// <summary>Unloads the loaded model from the router; the server itself keeps running.</summary>
    public static async Task UnloadModelAsync()
    {
        // Takes no token, so it waits for any load in progress to finish before unloading.
        await ModelGate.WaitAsync().ConfigureAwait(false);
        try
        {
            LocalLlmChatClient? client;
            string? modelId;
            lock (StateLock)
            {
                client = _shared;
                modelId = _loadedModelId;
            }

            if (client is null || modelId is null)
                return;

            // The caller cannot cancel, but PostModelAsync still ends the request after 5 s.
            using var response = await client.PostModelAsync("/models/unload", ModelName(modelId), CancellationToken.None)
                .ConfigureAwait(false);
            lock (StateLock)
            {
                // Cleared only if no other model was recorded in the meantime.
                if (_loadedModelId == modelId)
                    _loadedModelId = null;
            }

            AppLogger.Info($"Local LLM: {ModelName(modelId)} unloaded (HTTP {(int)response.StatusCode}).");
        }
        finally
        {
            ModelGate.Release();
        }
    }

    /// <summary>Stops the server this program started and forgets it and its loaded model.</summary>
    public static void ResetShared()
    {
        // The fields are cleared under the lock, but the process is killed after it is released,
        // so the up-to-2 s wait in Stop never blocks readers of the state.
        LocalLlmChatClient? old;
        lock (StateLock)
        {
            old = _shared;
            _shared = null;
            _loadedModelId = null;
        }

        old?.Stop();
    }

    /// <summary>
    /// Streams the answer to <paramref name="prompt"/> (one user message, after the optional system
    /// message) as visible text pieces: reasoning blocks are filtered out by
    /// <see cref="LlmReasoningStreamFilter"/>. An HTTP error or an error event throws.
    /// </summary>
    public async IAsyncEnumerable<string> StreamChatAsync(
        string prompt,
        AppConfig config,
        [EnumeratorCancellation] CancellationToken ct,
        string? systemPrompt = null,
        LocalLlmChatOptions? options = null)
    {
        options ??= LocalLlmChatOptions.ForTranslate();
        var messages = new List<object>();
        if (!string.IsNullOrWhiteSpace(systemPrompt))
            messages.Add(new { role = "system", content = systemPrompt });
        messages.Add(new { role = "user", content = prompt });

        // The model name comes from the configuration, not from _loadedModelId, so the caller is
        // expected to have loaded that model first, as GetSharedAsync does.
        var body = new
        {
            model = ModelName(config.Ai.LocalModel),
            messages,
            stream = true,
            temperature = options.Temperature,
            max_tokens = options.MaxTokens,
        };

        using var request = new HttpRequestMessage(HttpMethod.Post, BaseUrl + "/v1/chat/completions")
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
        };
        // ResponseHeadersRead lets events be read as they arrive; since the shared client has no
        // timeout, only ct ends a stalled stream.
        using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            var error = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            throw new InvalidOperationException($"llama-server chat failed: HTTP {(int)response.StatusCode} {Shorten(error)}");
        }

        var filter = new LlmReasoningStreamFilter();
        await foreach (var data in ServerSentEvents.ReadDataAsync(response, ct).ConfigureAwait(false))
        {
            ct.ThrowIfCancellationRequested();
            // Push can return an empty string while it holds text back; Flush below releases
            // whatever is left once the stream ends.
            var visible = filter.Push(ReadDeltaContent(data));
            if (visible.Length > 0)
                yield return visible;
        }

        var tail = filter.Flush();
        if (tail.Length > 0)
            yield return tail;
    }

    /// <summary>
    /// Returns the content of the first choice's delta: {"choices":[{"delta":{"content":"Hel"}}]}
    /// gives "Hel", while a chunk with no delta content (such as a role-only or final chunk) gives
    /// "". An "error" property throws, with its message when it is an object.
    /// </summary>
    private static string ReadDeltaContent(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        if (root.TryGetProperty("error", out var error))
        {
            var message = error.ValueKind == JsonValueKind.Object && error.TryGetProperty("message", out var m)
                ? m.GetString()
                : error.ToString();
            throw new InvalidOperationException("llama-server: " + message);
        }

        if (!root.TryGetProperty("choices", out var choices) || choices.ValueKind != JsonValueKind.Array
            || choices.GetArrayLength() == 0)
            return "";

        return choices[0].TryGetProperty("delta", out var delta)
               && delta.TryGetProperty("content", out var content)
               && content.ValueKind == JsonValueKind.String
            ? content.GetString() ?? ""
            : "";
    }

    private static LocalLlmChatClient Start(AppConfig config, int port)
    {
        var enginesDir = LocalLlmBootstrap.EnginesDir;
        var exe = Path.Combine(enginesDir, "llama-server.exe");
        if (!File.Exists(exe))
            throw new FileNotFoundException("llama-server.exe is missing from the engines folder.", exe);

        Directory.CreateDirectory(AppPaths.Models);
        // When the Vulkan DLL is present and preferred, 999 GPU layers are requested, which
        // offloads every layer of the model; otherwise 0 keeps it all on the CPU.
        var gpuLayers = LlamaBundleInstaller.HasVulkanDll(enginesDir) && LocalLlmBootstrap.PreferVulkanEngine(config)
            ? 999
            : 0;
        // The router listens only on loopback, keeps at most one model loaded, and serves no web
        // UI.
        var arguments = $"--models-dir \"{AppPaths.Models}\" --models-max 1 --host 127.0.0.1 --port {port} " +
                        $"-c {LocalLlmDefaults.ContextSize} -ngl {gpuLayers} --no-webui";

        var process = new Process
        {
            StartInfo = new ProcessStartInfo(exe, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = enginesDir,
            },
            EnableRaisingEvents = true,
        };
        // The client is created before the process starts, so the output handlers already have its
        // queue to write to.
        var client = new LocalLlmChatClient(BaseUrlFor(port), process);
        // The output is drained so the server never blocks on a full pipe; the last lines explain
        // an early exit.
        process.OutputDataReceived += (_, e) => client.Remember(e.Data);
        process.ErrorDataReceived += (_, e) => client.Remember(e.Data);

        AppLogger.Info($"Local LLM: starting llama-server {arguments}");
        // Asynchronous reading can begin only after Start; until then the handlers receive
        // nothing.
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return client;
    }

    private async Task WaitUntilHealthyAsync(CancellationToken ct)
    {
        var deadline = DateTime.UtcNow + LocalLlmDefaults.ServerStartTimeout;
        while (true)
        {
            // Liveness is checked before health, so a server that crashes at once reports its exit
            // code and last output instead of running until the deadline.
            if (!IsAlive)
                throw new InvalidOperationException($"llama-server exited (code {ExitCode()}): {RecentOutput()}");
            if (await IsHealthyAsync(BaseUrl, ct).ConfigureAwait(false))
                return;
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException("llama-server did not answer /health in time.");
            await Task.Delay(PollInterval, ct).ConfigureAwait(false);
        }
    }

    private async Task WaitUntilModelLoadedAsync(string name, TimeSpan timeout, CancellationToken ct)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            if (!IsAlive)
                throw new InvalidOperationException($"llama-server exited while loading {name}: {RecentOutput()}");

            var (status, failed) = await ReadModelStatusAsync(name, ct).ConfigureAwait(false);
            // A "loaded" status wins even if a failed flag is set; failure only stops the wait
            // while the model is not loaded.
            if (status == "loaded")
                return;
            if (failed)
                throw new InvalidOperationException($"llama-server failed to load {name}.");
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException($"Loading {name} took longer than {timeout.TotalSeconds:0} s.");
            await Task.Delay(PollInterval, ct).ConfigureAwait(false);
        }
    }

    /// <summary>The catalog id of the configured model when the router reports it loaded, else null.</summary>
    private async Task<string?> FindLoadedModelAsync(AppConfig config, CancellationToken ct)
    {
        try
        {
            var (status, _) = await ReadModelStatusAsync(ModelName(config.Ai.LocalModel), ct).ConfigureAwait(false);
            return status == "loaded" ? LocalLlmModelCatalog.NormalizeId(config.Ai.LocalModel) : null;
        }
        catch (Exception ex) when (!ct.IsCancellationRequested
                                   && ex is HttpRequestException or JsonException or OperationCanceledException)
        {
            return null;
        }
    }

    /// <summary>The model's status.value in GET /models ("loaded", "loading", "unloaded"), and its failed flag.</summary>
    private async Task<(string? Status, bool Failed)> ReadModelStatusAsync(string name, CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(ShortRequestTimeout);
        using var response = await Http.GetAsync(BaseUrl + "/models", cts.Token).ConfigureAwait(false);
        // The status code is not checked: an error body that is not JSON makes Parse throw, and a
        // JSON body without a data array reads as no status.
        var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        using var doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array)
            return (null, false);

        foreach (var model in data.EnumerateArray())
        {
            // The entry is matched by its id against the router name, the file name without .gguf.
            if (!model.TryGetProperty("id", out var id) || id.GetString() != name)
                continue;
            if (!model.TryGetProperty("status", out var status) || status.ValueKind != JsonValueKind.Object)
                return (null, false);

            var value = status.TryGetProperty("value", out var v) ? v.GetString() : null;
            var failed = status.TryGetProperty("failed", out var f) && f.ValueKind == JsonValueKind.True;
            return (value, failed);
        }

        return (null, false);
    }

    private async Task<HttpResponseMessage> PostModelAsync(string path, string name, CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(ShortRequestTimeout);
        var content = new StringContent(JsonSerializer.Serialize(new { model = name }), Encoding.UTF8, "application/json");
        // The caller owns the returned response and disposes it.
        return await Http.PostAsync(BaseUrl + path, content, cts.Token).ConfigureAwait(false);
    }

    private static async Task<bool> IsHealthyAsync(string baseUrl, CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // A shorter cap than other requests, since a server that is up answers /health at once.
        cts.CancelAfter(TimeSpan.FromSeconds(2));
        try
        {
            using var response = await Http.GetAsync(baseUrl + "/health", cts.Token).ConfigureAwait(false);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) when (!ct.IsCancellationRequested && ex is HttpRequestException or OperationCanceledException)
        {
            return false;
        }
    }

    private void Stop()
    {
        if (_process is null)
            return;

        try
        {
            // Kill is followed by a wait of at most 2000 ms; the process object is disposed even
            // if the kill fails.
            if (!_process.HasExited)
            {
                _process.Kill();
                _process.WaitForExit(2000);
            }
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Local LLM: stopping llama-server failed: " + ex.Message);
        }
        finally
        {
            _process.Dispose();
        }
    }

    private void Remember(string? line)
    {
        if (string.IsNullOrWhiteSpace(line))
            return;
        lock (_recentOutput)
        {
            _recentOutput.Enqueue(line!);
            // The queue holds at most 20 lines: the 21st line pushes out the oldest.
            if (_recentOutput.Count > 20)
                _recentOutput.Dequeue();
        }
    }

    private string RecentOutput()
    {
        lock (_recentOutput)
            return string.Join(" | ", _recentOutput);
    }

    private string ExitCode()
    {
        try
        {
            // "?" when there is no process or its exit code cannot be read yet.
            return _process?.ExitCode.ToString() ?? "?";
        }
        catch (InvalidOperationException)
        {
            return "?";
        }
    }

    /// <summary>The router names a model in --models-dir by its file name without .gguf.</summary>
    private static string ModelName(string? modelId)
        => Path.GetFileNameWithoutExtension(LocalLlmModelCatalog.GetDefinition(modelId).FileName);

    private static string BaseUrlFor(int port) => $"http://127.0.0.1:{port}";

    internal static int FindFreePort()
    {
        // Port 0 makes the system pick a free loopback port, which is read and released before
        // llama-server binds it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }
        finally
        {
            listener.Stop();
        }
    }

    /// <summary>
    /// Error bodies longer than 300 characters are cut: a 500-character body becomes its first 300
    /// characters, trimmed, followed by "…".
    /// </summary>
    private static string Shorten(string text) => text.Length <= 300 ? text.Trim() : text.Substring(0, 300).Trim() + "…";
}
