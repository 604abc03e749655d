/*
 * Processing phase kinds: transcription, local or cloud refinement and translation, and cloud
 * light.
 */
namespace SELVILOR.App.Services;

public enum ProcessingPhaseKind
{
    Transcribe = 0,

    RefineLocal,

    RefineCloud,

    TranslateLocal,

    TranslateCloud,

    CloudLight,
}
