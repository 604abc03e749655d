using SELVILOR.App.Config;

namespace SELVILOR.App.Services;

/// <summary>
/// Az utolsó-felvétel újrafeldolgozásának rendelkezésre állása.
/// </summary>
internal static class RedoAvailability
{
    /// <summary>Elérhető felvétel, ha rendelkezésre áll; <c>null</c> egyébként.</summary>
    public static LastRecordingInfo? TryGet(AppConfig config)
        => Check(config, out var recording) is null ? recording : null;

    /// <summary>
    /// Az elérhetetlenségi ok fordítókulcsa, vagy <c>null</c> ha elérhető. A
    /// rangsor: (1) kimeneti beállítás, (2) felvétel megléte ≤ 24 óra; az első
    /// nem teljesülő feltétel kulcsa kerül a hibaüzenetbe.
    /// </summary>
    public static string? UnavailableReasonKey(AppConfig config)
        => Check(config, out _);

    /// <summary>
    /// Order matters: the setting is checked first, so a disabled setting reports "disabled"
    /// without touching the store, which means an expired recording is not cleaned up on this path.
    /// </summary>
    public static string? Check(AppConfig config, out LastRecordingInfo? recording)
    {
        recording = null;
        if (!config.Output.KeepLastRecording) return "redo_unavailable_disabled";

        // TryGet also deletes an expired or metadata-less recording as a side effect.
        recording = LastRecordingStore.TryGet();
        return recording is not null ? null : "redo_unavailable_none";
    }
}
