/*
 * Four privacy preset modes with explicit values 0 to 3.
 */
using GarriRa.Prompts;

namespace SELVILOR.App.Config;

public enum PrivacyPresetMode
{
    Full = 0,

    WhisperOnly = 1,

    NeedsGemma = 2,

    Unavailable = 3,
}
