/*
 * Four bootstrap phases, covering an engine, a model, an LLM engine and an LLM model.
 */
namespace SELVILOR.App.Services;

public enum BootstrapPhase
{
    Engine,

    Model,

    LlmEngine,

    LlmModel,
}
