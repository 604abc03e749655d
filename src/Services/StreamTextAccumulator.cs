namespace SELVILOR.App.Services;

/// <summary>
/// Joins streamed text pieces (LLM deltas, cloud chunks, sentence chunks) into one buffer, so a
/// junction between two pieces never doubles or loses a space.
/// </summary>
internal static class StreamTextAccumulator
{
    /// <summary>
    /// Local LLM deltas carry their own spaces (" world"), so they are only joined: no space is
    /// inserted, and a space at the junction is kept once. Line breaks were already flattened to
    /// spaces by the caller, which can otherwise leave "a  b".
    /// </summary>
    public static void AppendLocalDelta(StringBuilder sb, string delta)
        => ApplyChunk(sb, delta, insertWordSpaces: false, collapseJunctionSpaces: true);

    /// <summary>
    /// Appends <paramref name="chunk"/> to <paramref name="sb"/>.
    /// <paramref name="insertWordSpaces"/>: a chunk that starts with a letter right after sentence
    /// punctuation gets a space ("Hello," + "world" → "Hello, world"). A letter directly
    /// after a letter gets none, because a chunk boundary may fall inside a word ("wor" + "ld").
    /// <paramref name="collapseJunctionSpaces"/>: the spaces and tabs at the start of the chunk
    /// become one, or none when the buffer is empty or already ends in whitespace. Line breaks are
    /// kept, so paragraph breaks survive.
    /// </summary>
    public static void ApplyChunk(StringBuilder sb, string chunk, bool insertWordSpaces, bool collapseJunctionSpaces)
    {
        if (string.IsNullOrEmpty(chunk))
            return;

        var start = 0;
        if (collapseJunctionSpaces)
        {
            while (start < chunk.Length && chunk[start] is ' ' or '\t')
                start++;
            // One leading space is kept, unless the buffer is empty or already ends in whitespace.
            if (start > 0 && sb.Length > 0 && !char.IsWhiteSpace(sb[sb.Length - 1]))
                start--;
            if (start == chunk.Length)
                return;
        }

        if (insertWordSpaces
            && sb.Length > 0
            && sb[sb.Length - 1] is '.' or ',' or '!' or '?' or ';' or ':' or '…'
            && char.IsLetter(chunk[start]))
        {
            sb.Append(' ');
        }

        sb.Append(chunk, start, chunk.Length - start);
    }
}
