/*
 * Delivers text to the target one sentence at a time. Chunks come from a stream, or from a single
 * full text, and are added to a per-run Session buffer and normalized. Each complete sentence is
 * then removed from the buffer and pasted through PasteService, with a short pause between pastes.
 * When the stream ends, leftover text without a sentence end is sent as the last piece. The run
 * returns the delivered text plus any buffered text, or stores it in CancelledPartial when the run
 * is cancelled.
 */
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;

namespace SELVILOR.App.Services;

/// <summary>
/// Sends text sentence-by-sentence into the last active external window.
/// </summary>
public static class SentenceToTarget
{
    /// <summary>
    /// Pause before every delivered sentence after the first. It is awaited with the run's token,
    /// so cancelling also cuts short a pending pause.
    /// </summary>
    public const int BetweenSentencesDelayMs = 150;

    /// <summary>Runs a single full-text chunk through the sentence pipeline.</summary>
    public static Task<string> RunFullTextAsync(string text, CancellationToken ct, bool pasteToTarget = true)
        => RunFromStreamAsync(SingleChunk(text, ct), ct, pasteToTarget);

    /// <summary>
    /// Wraps one string as a stream of at most one chunk. Null or empty text yields nothing, so the
    /// run pastes nothing and returns an empty string.
    /// </summary>
    public static async IAsyncEnumerable<string> SingleChunk(string text, [EnumeratorCancellation] CancellationToken ct = default)
    {
        if (!string.IsNullOrEmpty(text))
            yield return text;
        await Task.CompletedTask;
    }

    /// <summary>Partial text delivered before the user cancelled (for overlay "Mentve").</summary>
    public static string? CancelledPartial { get; private set; }

    /// <summary>
    /// Streams chunks from an IAsyncEnumerable (e.g. STT), appends to the current target.
    /// </summary>
    /// <returns>Full dictated text.</returns>
    public static async Task<string> RunFromStreamAsync(
        IAsyncEnumerable<string> chunks,
        CancellationToken ct,
        bool pasteToTarget = true)
    {
        // This property is static and shared by all runs. It is cleared at the start of each run
        // and set only when a run ends by cancellation, so any other failure leaves it null.
        CancelledPartial = null;
        var session = new Session(pasteToTarget);
        try
        {
            // Each chunk is fully processed, including pasting its finished sentences, before the
            // next chunk is pulled from the stream.
            await foreach (var chunk in chunks.WithCancellation(ct))
                await session.AppendAndDeliverAsync(chunk, ct);

            await session.FlushRemainingAsync(ct);
        }
        catch (OperationCanceledException)
        {
            // Captures the pasted text plus the text still in the buffer. Sentences already taken
            // out of the buffer but not yet pasted are in neither part.
            CancelledPartial = session.DeliveredSoFar;
            throw;
        }

        return session.FullText;
    }

    /// <summary>
    /// Holds the state of one run. _buffer holds text not yet split off as a sentence, and
    /// _delivered holds exactly what was pasted, including added leading spaces and paragraph
    /// breaks. _gate guards both builders and the flags.
    /// </summary>
    private sealed class Session
    {
        private readonly bool _pasteToTarget;
        private readonly object _gate = new();
        private readonly StringBuilder _buffer = new();
        private readonly StringBuilder _delivered = new();
        private bool _firstSentence = true;
        private bool _afterParagraph;

        public Session(bool pasteToTarget)
        {
            _pasteToTarget = pasteToTarget;
        }

        public string FullText
        {
            get
            {
                lock (_gate)
                    return BuildFullTextLocked();
            }
        }

        public string DeliveredSoFar
        {
            get
            {
                lock (_gate)
                    return BuildFullTextLocked();
            }
        }

        /// <summary>
        /// Returns delivered text followed by buffered text. The two early returns skip the
        /// concatenation when one side is empty.
        /// </summary>
        private string BuildFullTextLocked()
        {
            if (_delivered.Length == 0) return _buffer.ToString();
            if (_buffer.Length == 0) return _delivered.ToString();
            return _delivered.ToString() + _buffer.ToString();
        }

        public async Task AppendAndDeliverAsync(string text, CancellationToken ct)
        {
            if (string.IsNullOrEmpty(text)) return;

            List<string> complete;
            // The lock covers only the synchronous buffer work. Pasting and pauses run after it is
            // released, because C# does not allow an await inside a lock block.
            lock (_gate)
            {
                StreamTextAccumulator.ApplyChunk(_buffer, text, true, true);
                FinalizeBufferLocked();
                complete = DrainCompleteSentencesLocked();
            }

            foreach (var sentence in complete)
                await DeliverSentenceAsync(sentence, ct);
        }

        /// <summary>
        /// Called once after the stream ends. It drains any sentences that normalization now
        /// completes, then sends the trimmed remainder even though it has no sentence end. A
        /// whitespace-only remainder trims to empty, so nothing is sent and the buffer is left as
        /// it is.
        /// </summary>
        public async Task FlushRemainingAsync(CancellationToken ct)
        {
            string? tail;
            List<string> complete;

            lock (_gate)
            {
                FinalizeBufferLocked();
                complete = DrainCompleteSentencesLocked();
                tail = _buffer.Length > 0 ? _buffer.ToString().Trim() : null;
                if (!string.IsNullOrEmpty(tail))
                {
                    _buffer.Clear();
                    tail = PrepareSentenceForDelivery(tail);
                }
            }

            foreach (var sentence in complete)
                await DeliverSentenceAsync(sentence, ct);

            if (!string.IsNullOrEmpty(tail))
                await DeliverSentenceAsync(tail, ct);

            AppLogger.Info($"Sentence paste: {_delivered.Length} chars delivered, buffer {_buffer.Length}");
        }

        /// <summary>
        /// Rewrites the buffer only when normalization changes it, using an ordinal comparison.
        /// </summary>
        private void FinalizeBufferLocked()
        {
            var raw = _buffer.ToString();
            if (raw.Length == 0) return;

            var normalized = SentenceSpacing.NormalizeKeepingParagraphs(raw);
            if (string.Equals(normalized, raw, StringComparison.Ordinal)) return;

            _buffer.Clear();
            _buffer.Append(normalized);
        }

        /// <summary>
        /// Keeps splitting the first complete sentence off the buffer until none is found. The
        /// zero-length check stops the loop from spinning on a split that removes nothing.
        /// </summary>
        private List<string> DrainCompleteSentencesLocked()
        {
            var complete = new List<string>();
            while (true)
            {
                if (!SentenceSpacing.TryTakeFirstSentence(_buffer.ToString(), out var sentence, out var rest) || sentence.Length == 0)
                    break;

                var deliver = PrepareSentenceForDelivery(sentence);
                // Looks at the buffer text right after the sentence for a blank line. For example,
                // if the buffer is "One.\r\n\r\nTwo" and "One." is taken, "One. \r\n\r\n" is
                // queued. The flag is set after this sentence was prepared, so it only affects the
                // next sentence.
                _afterParagraph = _buffer.ToString().AsSpan(sentence.Length).StartsWith("\r\n\r\n", StringComparison.Ordinal);

                complete.Add(_afterParagraph ? deliver + " \r\n\r\n" : deliver);
                _buffer.Clear();
                _buffer.Append(rest);
            }

            return complete;
        }

        /// <summary>
        /// The first sentence of a run and any sentence after a paragraph break are only trimmed.
        /// All other sentences, including the flushed tail, go through WithLeadingSpaceIfNeeded so
        /// they join the previous text.
        /// </summary>
        private string PrepareSentenceForDelivery(string sentence)
        {
            var trimmed = sentence.Trim();
            if (_firstSentence)
            {
                _firstSentence = false;
                return trimmed;
            }

            if (_afterParagraph)
                return trimmed;

            return SentenceSpacing.WithLeadingSpaceIfNeeded(trimmed);
        }

        /// <summary>
        /// A sentence is added to _delivered only after the pause and paste finish, so a
        /// cancellation during either leaves it out. With pasting off, sentences are still paced
        /// and collected.
        /// </summary>
        private async Task DeliverSentenceAsync(string sentence, CancellationToken ct)
        {
            if (string.IsNullOrWhiteSpace(sentence))
                return;

            // The check reads _delivered, so there is no pause before the first non-blank
            // sentence.
            if (_delivered.Length > 0)
                await Task.Delay(BetweenSentencesDelayMs, ct);

            if (_pasteToTarget)
                await PasteService.PasteTextAsync(sentence, 0, ct);

            lock (_gate)
                _delivered.Append(sentence);
        }
    }
}
