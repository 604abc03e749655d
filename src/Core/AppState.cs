/*
 * Application states from idle through preparing, recording and processing, plus a redo-ready
 * state.
 */
namespace SELVILOR.App.Core;

public enum AppState
{
    Idle,
    Preparing,
    Recording,
    Processing,

    RedoReady,
}
