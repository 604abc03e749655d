/*
 * Outcome of a wizard step: continue, go back or abort.
 */
namespace SELVILOR.App.Core;

internal enum WizardStepResult
{
    Continue,
    Back,
    Abort,
}
