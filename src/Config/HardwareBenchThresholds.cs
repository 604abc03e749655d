/*
 * Limits for a Gemma benchmark run: throughput, token counts and timeout.
 */
namespace SELVILOR.App.Config;

public static class HardwareBenchThresholds
{
    public const double MinGemmaTokensPerSecond = 3.0;
    public const int GemmaBenchMaxTokens = 32;
    public const int MinGemmaCompletionTokens = 8;
    public const int GemmaBenchTimeoutSeconds = 45;
}
