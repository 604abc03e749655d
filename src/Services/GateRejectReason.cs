using SELVILOR.App.Config;

namespace SELVILOR.App.Services;

internal enum GateRejectReason
{
    /// <summary>
    /// None is 0, so a default value means no rejection.
    /// </summary>
    None,
    UnclearRecording,
}
