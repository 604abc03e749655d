/*
 * Declares the overlay icon kinds, covering modes, languages, privacy and window controls, and the
 * two overlay legend phases.
 */
using System.Drawing.Drawing2D;
using GarriRa.Prompts;
using SELVILOR.App.Config;
using SELVILOR.App.Core;
using SELVILOR.App.Localization;
using Timer = System.Windows.Forms.Timer;

namespace SELVILOR.App.UI;

internal enum OverlayAiIconKind
{
    FriendlyFace,
    BusinessBriefcase,
    RawTranscript,
    LangHu,
    LangEn,
    TranslateArrows,
    TranslateHuEn,
    PrivacyLock,
    MicStart,
    StopSquare,
    PinFixed,
    CloseX,
    RedoLast,
}

internal enum OverlayLegendPhase
{
    Orient,
    Finale,
}
