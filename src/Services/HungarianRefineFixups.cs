/*
 * Thin wrappers over HungarianSpellingPatterns.ApplyPostProcess. ApplyText enables the geminate
 * pass on request, while ApplyDelta never enables it and returns null or empty deltas unchanged,
 * using a context that normalizes the style once.
 */
namespace SELVILOR.App.Services;

internal static class HungarianRefineFixups
{
    public static string ApplyText(string text, string? style = null, bool enableGeminate = false)
        => HungarianSpellingPatterns.ApplyPostProcess(text, style, enableGeminate);

    public static string ApplyDelta(string delta, HungarianRefineContext ctx)
        => string.IsNullOrEmpty(delta)
            ? delta
            : HungarianSpellingPatterns.ApplyPostProcess(delta, ctx.Style, false);
}

internal sealed class HungarianRefineContext
{
    public HungarianRefineContext(string? style)
    {
        Style = RefinePrompts.NormalizeStyle(style);
    }

    public string Style { get; }
}
