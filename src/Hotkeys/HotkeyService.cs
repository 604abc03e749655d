/*
 * Maps action ids to Win32 hotkeys registered on a hidden host window, and raises HotkeyTriggered
 * when one is pressed. Register drops every prior registration and parses a fixed set of utility
 * chords. It registers each one with RegisterHotKey under a new id and records errors and failed
 * chords for display. Presses arrive through the host's HotkeyPressed event and are re-raised on
 * HotkeyActionThread, while Win-key chords from GlobalKeyboardHook are re-raised directly. After
 * Register, no Win chord bindings are active in the hook.
 */
using System.Runtime.InteropServices;
using System.Windows.Forms;
using SELVILOR.App.Config;
using SELVILOR.App.Localization;
using SELVILOR.App.UI;

namespace SELVILOR.App.Hotkeys;

/// <summary>
/// Win32 RegisterHotKey is a single global registry per session — owned exclusively by this
/// service. Utilities use Windows RegisterHotKey.
/// </summary>
internal sealed class HotkeyService : IDisposable
{
    public const string RecordingToggleAction = "recording:toggle";
    public const string RedoLastAction = "utility:redo_last";

    private readonly HiddenHostForm _host;
    private readonly Dictionary<int, string> _idToAction = new();
    private int _nextId = 1;
    private readonly List<string> _registrationErrors = new();
    private readonly List<string> _failedChords = new();

    public event Action<string>? HotkeyTriggered;

    public IReadOnlyList<string> RegistrationErrors => _registrationErrors;
    public IReadOnlyList<string> FailedChords => _failedChords;

    public HotkeyService(HiddenHostForm host)
    {
        _host = host;
        _host.HotkeyPressed += OnHotkeyPressed;
        GlobalKeyboardHook.Shared.WinChordTriggered += OnWinChordTriggered;
    }

    public void Register(AppConfig config)
    {
        // Reading Handle creates the window handle, which RegisterHotKey needs as the owner of
        // each hotkey.
        if (!_host.IsHandleCreated)
            _ = _host.Handle;

        // Replace every prior registration: unregister + clear the map.
        UnregisterAll();
        _registrationErrors.Clear();
        _failedChords.Clear();
        _idToAction.Clear();
        // Ids restart at 1 only after every prior id has been unregistered, so they cannot collide
        // with a live registration.
        _nextId = 1;

        // Single-character tokens such as "V" parse to their upper-case key code, and none of
        // these chords uses a Windows key, so each one reaches RegisterHotKey.
        RegisterUtilityHotkey(RecordingToggleAction, new[] { "Ctrl", "Shift", "Space" });
        RegisterUtilityHotkey("utility:repaste_last", new[] { "Ctrl", "Shift", "Alt", "V" });
        RegisterUtilityHotkey(RedoLastAction, new[] { "Ctrl", "Shift", "Alt", "R" });
        RegisterUtilityHotkey("utility:show_result_panel", new[] { "Ctrl", "Shift", "Alt", "P" });
        RegisterUtilityHotkey("utility:add_to_dictionary", new[] { "Ctrl", "Shift", "Alt", "D" });

        GlobalKeyboardHook.Shared.SetWinBindings(Array.Empty<(string, HotkeyChord)>());
    }

    private void RegisterUtilityHotkey(string actionId, IReadOnlyList<string> keys)
    {
        var chord = HotkeyChord.TryParse(keys);
        if (chord == null || !chord.IsValid)
        {
            _registrationErrors.Add(Lang.T("hotkey_invalid", ActionLabel(actionId), string.Join(", ", keys)));
            return;
        }

        // A chord whose trigger is a Windows key cannot go through RegisterHotKey and is only
        // logged.
        if (chord.UsesWindowsKeyChord)
        {
            AppLogger.Warn($"Utility hotkey skipped (Win chord): {actionId}");
            return;
        }

        RegisterWin32Hotkey(actionId, chord);
    }

    private void RegisterWin32Hotkey(string actionId, HotkeyChord chord)
    {
        // The id is consumed even when registration fails, so live ids may skip numbers.
        var id = _nextId++;
        // Example: Ctrl+Shift+Space gives ModifiersNative 0x4006 (MOD_NOREPEAT 0x4000, MOD_CONTROL
        // 0x2, MOD_SHIFT 0x4) and VirtualKey 0x20.
        if (!NativeMethods.RegisterHotKey(_host.Handle, id, chord.ModifiersNative, chord.VirtualKey))
        {
            var err = Marshal.GetLastWin32Error();
            _registrationErrors.Add(Lang.T("hotkey_register_fail", ActionLabel(actionId), chord.DisplayText, err));
            // A chord that fails more than once is listed in FailedChords only once, keyed by its
            // display text.
            if (!_failedChords.Contains(chord.DisplayText))
                _failedChords.Add(chord.DisplayText);
            return;
        }

        _idToAction[id] = actionId;
        AppLogger.Info($"Hotkey registered: {actionId} = {chord.DisplayText}");
    }

    private void OnHotkeyPressed(int id)
    {
        // Ids missing from the map, such as ids from dropped registrations, are ignored.
        if (_idToAction.TryGetValue(id, out var action))
            DispatchHotkey(action);
    }

    /// <summary>
    /// GlobalKeyboardHook already queues this call on HotkeyActionThread, so it is raised directly.
    /// </summary>
    private void OnWinChordTriggered(string action) => HotkeyTriggered?.Invoke(action);

    private void DispatchHotkey(string action) =>
        HotkeyActionThread.Shared.Enqueue(() => HotkeyTriggered?.Invoke(action));

    private void UnregisterAll()
    {
        // Win bindings are cleared even when no window handle exists yet.
        GlobalKeyboardHook.Shared.ClearWinBindings();

        if (!_host.IsHandleCreated)
            return;
        foreach (var id in _idToAction.Keys.ToList())
            NativeMethods.UnregisterHotKey(_host.Handle, id);
        _idToAction.Clear();
    }

    /// <summary>
    /// Labels for error messages: a "profile:" prefix maps the rest of the id to a profile name,
    /// and unknown ids fall back to the id itself.
    /// </summary>
    private static string ActionLabel(string actionId) => actionId switch
    {
        RecordingToggleAction => Lang.T("hotkey_recording_toggle"),
        "utility:repaste_last" => Lang.T("last_dictation_repaste_action"),
        RedoLastAction => Lang.T("last_dictation_redo_action"),
        "utility:show_result_panel" => Lang.T("dictation_result_show_action"),
        "utility:add_to_dictionary" => Lang.T("dictionary_quickadd_action"),
        _ when actionId.StartsWith("profile:", StringComparison.Ordinal) =>
            Lang.ProfileName(actionId["profile:".Length..]),
        _ => actionId
    };

    public void Dispose()
    {
        UnregisterAll();
        GlobalKeyboardHook.Shared.WinChordTriggered -= OnWinChordTriggered;
        _host.HotkeyPressed -= OnHotkeyPressed;
    }
}
