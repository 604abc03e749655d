/*
 * Immutable progress update: bootstrap phase, percent complete and a message key.
 */
namespace SELVILOR.App.Services;

public sealed record BootstrapStatus(
    BootstrapPhase Phase,
    int Percent,
    string MessageKey);
