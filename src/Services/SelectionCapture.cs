/*
 * Represents a selection-capture outcome as a status plus text, with shared NoSelection and Failed
 * instances whose Text is null.
 */
namespace SELVILOR.App.Services;

internal enum SelectionCaptureStatus
{
    Captured,
    NoSelection,
    Failed
}

internal readonly record struct SelectionCaptureResult(SelectionCaptureStatus Status, string? Text)
{
    public static readonly SelectionCaptureResult NoSelection = new(SelectionCaptureStatus.NoSelection, null);
    public static readonly SelectionCaptureResult Failed = new(SelectionCaptureStatus.Failed, null);

    /// <summary>
    /// Only this factory produces a result that carries text.
    /// </summary>
    public static SelectionCaptureResult Captured(string text) => new(SelectionCaptureStatus.Captured, text);
}
