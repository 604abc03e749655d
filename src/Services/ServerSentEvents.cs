namespace SELVILOR.App.Services;

/// <summary>Reads a streamed HTTP answer of server-sent events, as the cloud proxy and llama-server send them.</summary>
internal static class ServerSentEvents
{
    /// <summary>
    /// The payload of each "data:" line, up to "data: [DONE]" or the end of the stream. A pending
    /// read does not watch the token, so cancelling closes the response under it.
    /// </summary>
    public static async IAsyncEnumerable<string> ReadDataAsync(HttpResponseMessage response, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        using var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        using var reader = new StreamReader(stream, Encoding.UTF8);
        using var cancelRegistration = ct.Register(response.Dispose);
        while (true)
        {
            string? line;
            try
            {
                line = await reader.ReadLineAsync().ConfigureAwait(false);
            }
            catch (Exception) when (ct.IsCancellationRequested)
            {
                throw new OperationCanceledException(ct);
            }

            if (line is null)
                break;
            if (!line.StartsWith("data:", StringComparison.Ordinal))
                continue;

            var data = line.Substring("data:".Length).Trim();
            if (data == "[DONE]")
                break;
            yield return data;
        }
    }
}
