/*
 * Three outcomes of a processing prerequisite check: ready, local model busy, or bootstrap failed.
 */
namespace SELVILOR.App.Core;

internal enum ProcessingPrerequisites
{
    Ready,
    LocalModelBusy,
    BootstrapFailed,
}
