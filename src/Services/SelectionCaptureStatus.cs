using System.Windows;

namespace SELVILOR.App.Services;

internal enum SelectionCaptureStatus
{
    /// <summary>
    /// NoSelection is kept apart from Failed, so callers can distinguish the two outcomes.
    /// </summary>
    Captured,
    NoSelection,
    Failed,
}
