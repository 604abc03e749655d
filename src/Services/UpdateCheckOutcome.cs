/*
 * Three results of an update check: no update, update available, or failed.
 */
namespace SELVILOR.App.Services;

internal enum UpdateCheckOutcome
{
    NoUpdate,
    UpdateAvailable,
    Failed,
}
