/*
 * Constant string identifier for one local LLM model.
 */
namespace SELVILOR.App.Config;

public static class LocalLlmModelIds
{
    public const string Gemma3_12B_Q5 = "gemma3-12b-q5";
}
