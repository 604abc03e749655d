/*
 * Possible user notification states, from unknown and not present through quiet time and app.
 */
using SELVILOR.App.Config;

namespace SELVILOR.App.Services;

internal enum UserNotificationState
{
    Unknown,
    NotPresent,
    Busy,
    RunningD3dFullScreen,
    PresentationMode,
    AcceptsNotifications,
    QuietTime,
    App
}
