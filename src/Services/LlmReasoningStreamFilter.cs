using System.Text;
using System.Text.RegularExpressions;

namespace SELVILOR.App.Services;

/// <summary>
/// Streamelt gondolkodási blokkok (think-címkék és a Gemma thought-csatorna)
/// leválasztója: csak a látható végső szöveget engedi tovább.
/// </summary>
internal sealed class LlmReasoningStreamFilter
{
    private static readonly string ThinkOpen = "<think>";
    private static readonly string ThinkClose = "</think>";
    private static readonly string[] ThoughtChannelOpens =
    {
        "<|channel|>thought",
        "<|channel>thought",
    };
    private static readonly string[] ThoughtChannelCloses =
    {
        "<|channel|>final",
        "<channel|>",
        "<|turn>",
    };

    private static readonly Regex InlineThink = new(
        "<think>.*?</think>",
        RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);

    private readonly StringBuilder _buffer = new();
    private bool _insideThink;
    private bool _insideGemmaThoughtChannel;

    /// <summary>
    /// Stateful across chunks: text that could start a tag is held back until a later chunk settles
    /// it. <see cref="Flush"/> returns the tail still held back when the stream ends.
    /// </summary>
    public string Push(string chunk)
    {
        if (string.IsNullOrEmpty(chunk))
            return "";

        _buffer.Append(chunk);
        var output = new StringBuilder();

        // Loops until no progress, since one chunk may close one block and open another.
        while (TryConsume(output))
        {
        }

        return output.ToString();
    }

    /// <summary>The visible text still held back at the end of the stream; nothing inside an unclosed block.</summary>
    public string Flush()
    {
        var tail = _insideThink || _insideGemmaThoughtChannel
            ? ""
            : StripControlTokens(InlineThink.Replace(_buffer.ToString(), ""));
        _buffer.Clear();
        return tail;
    }

    private bool TryConsume(StringBuilder output)
    {
        if (_buffer.Length == 0)
            return false;

        string text = _buffer.ToString();

        if (_insideGemmaThoughtChannel)
        {
            // Inside a block, everything is dropped until a close tag appears; the end that could
            // be the start of a close tag is kept, so a tag split across two chunks is recognised.
            int closeAt = FindEarliestIndex(text, ThoughtChannelCloses);
            if (closeAt < 0)
            {
                _buffer.Remove(0, Math.Max(0, text.Length - ThoughtChannelCloses.Max(c => c.Length) + 1));
                return false;
            }

            string close = FindMatchingTag(text, closeAt, ThoughtChannelCloses);
            _buffer.Remove(0, closeAt + close.Length);
            _insideGemmaThoughtChannel = false;
            return true;
        }

        if (_insideThink)
        {
            int closeAt = text.IndexOf(ThinkClose, StringComparison.OrdinalIgnoreCase);
            if (closeAt < 0)
            {
                _buffer.Remove(0, Math.Max(0, text.Length - ThinkClose.Length + 1));
                return false;
            }

            _buffer.Remove(0, closeAt + ThinkClose.Length);
            _insideThink = false;
            return true;
        }

        // Gemma channel opens are checked before think tags, so whichever kind is handled first
        // here may not be the earliest in the text.
        int openAt = FindEarliestIndex(text, ThoughtChannelOpens);
        if (openAt >= 0)
        {
            output.Append(StripControlTokens(InlineThink.Replace(text[..openAt], "")));
            string open = FindMatchingTag(text, openAt, ThoughtChannelOpens);
            _buffer.Remove(0, openAt + open.Length);
            _insideGemmaThoughtChannel = true;
            return true;
        }

        int openThinkAt = text.IndexOf(ThinkOpen, StringComparison.OrdinalIgnoreCase);
        if (openThinkAt >= 0)
        {
            // A think block that both opened and closed before this point is removed with the
            // regex.
            output.Append(StripControlTokens(InlineThink.Replace(text[..openThinkAt], "")));
            _buffer.Remove(0, openThinkAt + ThinkOpen.Length);
            _insideThink = true;
            return true;
        }

        // Holds back the text from the last possible tag start. E.g. "Hello <thi" emits "Hello "
        // and keeps "<thi".
        int emitLen = LastSafeEmitLength(text);
        if (emitLen > 0)
        {
            output.Append(StripControlTokens(InlineThink.Replace(text[..emitLen], "")));
            _buffer.Remove(0, emitLen);
            return true;
        }

        return false;
    }

    private static string StripControlTokens(string text)
    {
        if (text.Length == 0)
            return "";

        // Leftover turn markers are removed from the visible text with their role name, before
        // the bare "<|turn>" close below would leave the name behind.
        text = text
            .Replace("<|turn>model", "", StringComparison.OrdinalIgnoreCase)
            .Replace("<|turn>user", "", StringComparison.OrdinalIgnoreCase);

        foreach (var marker in ThoughtChannelOpens)
            text = text.Replace(marker, "", StringComparison.OrdinalIgnoreCase);

        foreach (var marker in ThoughtChannelCloses)
            text = text.Replace(marker, "", StringComparison.OrdinalIgnoreCase);

        return text;
    }

    private static int FindEarliestIndex(string text, IEnumerable<string> tags)
    {
        int best = -1;
        foreach (var tag in tags)
        {
            int idx = text.IndexOf(tag, StringComparison.OrdinalIgnoreCase);
            if (idx >= 0 && (best < 0 || idx < best))
                best = idx;
        }

        return best;
    }

    private static string FindMatchingTag(string text, int index, IEnumerable<string> tags)
    {
        foreach (var tag in tags)
        {
            // Returns the first tag in list order that matches at the index, so longer variants
            // must come before their prefixes.
            if (text.AsSpan(index).StartsWith(tag, StringComparison.OrdinalIgnoreCase))
                return tag;
        }

        return "";
    }

    private static int LastSafeEmitLength(string text)
    {
        int keep = 0;

        foreach (var marker in new[]
        {
            "<",
            "`",
            "think",
            "THOUGHT",
            "channel",
            "|turn|",
        })
        {
            int idx = text.LastIndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (idx >= 0)
                keep = Math.Max(keep, text.Length - idx);
        }

        // With "<" among the markers, anything after the last '<' is never emitted until a later
        // chunk resolves it.
        int safe = text.Length - keep;
        return safe > 0 ? safe : 0;
    }
}
