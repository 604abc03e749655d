using SELVILOR.App.Config;

namespace SELVILOR.App.Services;

/// <summary>How the refine step's text reaches the target.</summary>
internal static class PipelineRefineDeliveryPlan
{
    /// <summary>
    /// The refine services return their whole text (TryRefineAsync) and it is delivered in one
    /// piece, so the personal dictionary always runs over the finished refine result before the
    /// paste, whichever backend refined it.
    /// </summary>
    public static bool ApplyUserDictionaryAfterBatchRefine(AppConfig config) => true;
}
