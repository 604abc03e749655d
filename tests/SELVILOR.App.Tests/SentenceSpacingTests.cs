/*
 * Checks the text-spacing helpers of SentenceSpacing by their outputs alone: how general cleanup
 * adds, collapses and drops spaces, when blank-line paragraph breaks survive the light cloud
 * cleanup, where a first sentence ends, and when a leading space is prepended.
 */
using SELVILOR.App.Services;

namespace SELVILOR.App.Tests;

public class SentenceSpacingTests
{
    [Theory]
    [InlineData("Szia.Hogy vagy?Jól", "Szia. Hogy vagy? Jól")]
    [InlineData("Pi 3.14 ,  kb", "Pi 3.14 , kb")]
    [InlineData("helloWorld árvízTűrő", "hello World árvíz Tűrő")]
    [InlineData("a\u200Bb\uFEFF c\u200C", "ab c")]
    [InlineData("  sok   \r\n  szóköz  ", "sok szóköz")]
    public void Normalize_spaces_punctuation_splits_camel_joins_and_drops_invisibles(string input, string expected)
        => Assert.Equal(expected, SentenceSpacing.Normalize(input));

    [Fact]
    public void Only_friendly_without_translation_keeps_paragraph_breaks()
    {
        // The two paragraphs are split by blank lines with a whitespace-only line among them. In
        // the friendly, untranslated case this run collapses to a single "\r\n\r\n".
        const string text = "Első.Bekezdés\r\n\r\n \r\n\r\nMásodik  sor";
        Assert.Equal("Első. Bekezdés\r\n\r\nMásodik sor", SentenceSpacing.NormalizeForCloudLight(text, "friendly", translate: false));
        // Translating, or any style other than friendly, turns the paragraph break into one plain
        // space.
        Assert.Equal("Első. Bekezdés Második sor", SentenceSpacing.NormalizeForCloudLight(text, "friendly", translate: true));
        Assert.Equal("Első. Bekezdés Második sor", SentenceSpacing.NormalizeForCloudLight(text, "business", translate: false));
    }

    [Fact]
    public void First_sentence_is_taken_with_its_closers_and_decimals_do_not_split()
    {
        // The closing quote after "hi." stays with the first sentence. The rest starts after the
        // space.
        Assert.True(SentenceSpacing.TryTakeFirstSentence("He said \"hi.\" Then 3.5 more.", out var sentence, out var rest));
        Assert.Equal("He said \"hi.\"", sentence);
        Assert.Equal("Then 3.5 more.", rest);

        // A blank-line break ends a sentence even with no terminator before it.
        Assert.True(SentenceSpacing.TryTakeFirstSentence("No end\r\n\r\nNext. Part", out sentence, out rest));
        Assert.Equal("No end", sentence);
        Assert.Equal("Next. Part", rest);

        // The dot in "e.g" is followed by a letter, not whitespace, so no sentence end is found
        // and the call fails.
        Assert.False(SentenceSpacing.TryTakeFirstSentence("e.g no terminator", out _, out _));
    }

    [Fact]
    public void Leading_space_is_added_only_before_a_letter()
    {
        Assert.Equal(" szó", SentenceSpacing.WithLeadingSpaceIfNeeded("szó"));
        Assert.Equal(", szó", SentenceSpacing.WithLeadingSpaceIfNeeded(", szó"));
        Assert.Equal("", SentenceSpacing.WithLeadingSpaceIfNeeded(""));
    }
}
