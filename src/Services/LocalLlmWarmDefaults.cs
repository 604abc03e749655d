/*
 * Holds the default idle timeout of fifteen minutes for local LLM warm-up.
 */
using SELVILOR.App.Config;

namespace SELVILOR.App.Services;

internal static class LocalLlmWarmDefaults
{
    /// <summary>Default idle timeout.</summary>
    public static readonly TimeSpan IdleTimeout = TimeSpan.FromMinutes(15);
}
