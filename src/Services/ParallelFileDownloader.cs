using System.Net;
using System.Net.Http.Headers;

namespace SELVILOR.App.Services;

/// <summary>
/// Downloads the large model files over HTTP into a partial file beside the destination, which
/// replaces the destination only once complete. A server that serves byte ranges is read in up to
/// four ranges at once; any other in one stream. A failing status, or a body shorter than the
/// server announced, throws.
/// </summary>
internal static class ParallelFileDownloader
{
    public const string PartialSuffix = ".part";

    private const int MaxRanges = 4;

    /// <summary>A file is split only into ranges of at least this size.</summary>
    private const long MinRangeBytes = 1L << 20;

    private const int BufferBytes = 81920;

    /// <summary>No client-wide timeout: a model download takes as long as it takes; cancellation ends it.</summary>
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };

    private static readonly TimeSpan HeadTimeout = TimeSpan.FromSeconds(30);

    /// <summary>The file's size from a HEAD request, or null when the server does not tell it or the request fails.</summary>
    public static async Task<long?> TryGetContentLengthAsync(string url, CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(HeadTimeout);
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Head, url);
            using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token)
                .ConfigureAwait(false);
            return response.IsSuccessStatusCode && response.Content.Headers.ContentLength is > 0
                ? response.Content.Headers.ContentLength
                : null;
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            AppLogger.Warn($"Download size of {url}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Downloads <paramref name="url"/> to <paramref name="destination"/>, reporting the bytes
    /// received so far. On any failure the partial file is removed and the destination is left as
    /// it was.
    /// </summary>
    public static async Task DownloadAsync(string url, string destination, IProgress<long>? progress, CancellationToken ct)
    {
        var partial = destination + PartialSuffix;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destination))!);
        try
        {
            // The first request asks for the first byte only: a 206 answer proves that ranges are
            // served and names the total; a 200 answer is the whole file, read as it is.
            long? total = null;
            using (var first = await SendAsync(url, new RangeHeaderValue(0, 0), ct).ConfigureAwait(false))
            {
                if (first.StatusCode == HttpStatusCode.PartialContent)
                    total = first.Content.Headers.ContentRange?.Length
                            ?? throw new IOException($"The server did not name the size of {url}.");
                else
                    await ReadWholeAsync(url, first, partial, progress, ct).ConfigureAwait(false);
            }

            if (total is { } length)
                await ReadRangesAsync(url, partial, length, progress, ct).ConfigureAwait(false);

            if (File.Exists(destination))
                File.Delete(destination);
            File.Move(partial, destination);
        }
        catch
        {
            try { File.Delete(partial); }
            catch (Exception ex) { AppLogger.Warn("Partial download not removed: " + ex.Message); }
            throw;
        }
    }

    private static async Task ReadWholeAsync(string url, HttpResponseMessage response, string partial, IProgress<long>? progress, CancellationToken ct)
    {
        var expected = response.Content.Headers.ContentLength;
        long received;
        using (var file = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, BufferBytes, useAsync: true))
        {
            received = await CopyAsync(response, file, expected ?? long.MaxValue, bytes => progress?.Report(bytes), ct)
                .ConfigureAwait(false);
        }

        // Without a Content-Length (a chunked answer) the stream's end is all there is to go by.
        if (expected is { } length && received != length)
            throw ShortBody(url, received, length);
    }

    private static async Task ReadRangesAsync(string url, string partial, long total, IProgress<long>? progress, CancellationToken ct)
    {
        using (var file = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
            file.SetLength(total);

        var count = (int)Math.Clamp(total / MinRangeBytes, 1, MaxRanges);
        var size = total / count;
        // .NET Framework allows two connections per host unless told otherwise.
        var servicePoint = ServicePointManager.FindServicePoint(new Uri(url));
        servicePoint.ConnectionLimit = Math.Max(servicePoint.ConnectionLimit, count);

        // The first failing range cancels the others.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        long done = 0;
        var ranges = Enumerable.Range(0, count).Select(async i =>
        {
            var from = i * size;
            var to = i == count - 1 ? total - 1 : from + size - 1;
            try
            {
                await ReadRangeAsync(url, partial, from, to, bytes => progress?.Report(Interlocked.Add(ref done, bytes)), cts.Token)
                    .ConfigureAwait(false);
            }
            catch
            {
                cts.Cancel();
                throw;
            }
        }).ToList();
        await Task.WhenAll(ranges).ConfigureAwait(false);
    }

    private static async Task ReadRangeAsync(string url, string partial, long from, long to, Action<long> addReceived, CancellationToken ct)
    {
        using var response = await SendAsync(url, new RangeHeaderValue(from, to), ct).ConfigureAwait(false);
        if (response.StatusCode != HttpStatusCode.PartialContent)
            throw new IOException($"The server did not serve bytes {from}-{to} of {url} (HTTP {(int)response.StatusCode}).");

        var expected = to - from + 1;
        long received;
        using (var file = new FileStream(partial, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, BufferBytes, useAsync: true))
        {
            file.Position = from;
            long previous = 0;
            received = await CopyAsync(response, file, expected, total =>
            {
                addReceived(total - previous);
                previous = total;
            }, ct).ConfigureAwait(false);
        }

        if (received != expected)
            throw ShortBody(url, received, expected);
    }

    private static async Task<HttpResponseMessage> SendAsync(string url, RangeHeaderValue range, CancellationToken ct)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Range = range;
        var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            response.Dispose();
            throw new HttpRequestException($"Download of {url} failed: HTTP {(int)response.StatusCode} {response.ReasonPhrase}");
        }

        return response;
    }

    /// <summary>
    /// Copies the body until it ends or <paramref name="limit"/> bytes arrived, reporting the bytes
    /// copied so far; returns that count.
    /// </summary>
    private static async Task<long> CopyAsync(HttpResponseMessage response, Stream target, long limit, Action<long> reportTotal, CancellationToken ct)
    {
        var body = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        // A pending read does not watch the token on .NET Framework, so cancelling closes the
        // response under it.
        using var cancelRegistration = ct.Register(response.Dispose);
        var buffer = new byte[BufferBytes];
        long total = 0;
        while (total < limit)
        {
            int read;
            try
            {
                read = await body.ReadAsync(buffer, 0, (int)Math.Min(buffer.Length, limit - total), ct).ConfigureAwait(false);
            }
            catch (Exception) when (ct.IsCancellationRequested)
            {
                throw new OperationCanceledException(ct);
            }

            if (read == 0)
                break;
            await target.WriteAsync(buffer, 0, read, ct).ConfigureAwait(false);
            total += read;
            reportTotal(total);
        }

        return total;
    }

    private static IOException ShortBody(string url, long received, long expected)
        => new($"The download of {url} ended after {received} of {expected} bytes.");
}
