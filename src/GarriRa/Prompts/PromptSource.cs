/*
 * Two prompt sources: audio and transcript.
 */
namespace GarriRa.Prompts;

internal enum PromptSource
{
    Audio,
    Transcript,
}
