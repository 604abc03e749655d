/*
 * Watches every key event through a low-level keyboard hook to detect chords whose trigger is a
 * Windows key and to catch Escape, while letting other keys through. The hook is installed only
 * while at least one Win binding exists or Escape handling is enabled. Installing and removing it
 * both run on KeyboardHookThread. The callback tracks modifier state under _modGate, and each
 * fresh modifier press schedules several delayed match attempts on HotkeyActionThread. Those
 * attempts compare the tracked and async key state against the sorted bindings. Handlers are
 * queued on HotkeyActionThread rather than called from the hook callback, and each event kind has
 * a 300 ms cooldown.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SELVILOR.App.Hotkeys;

/// <summary>
/// Windows+key chords and other reserved combos cannot use RegisterHotKey (e.g. Win+Alt+P).
/// This hook observes the full combo while passing keys through to Windows.
/// </summary>
internal sealed class GlobalKeyboardHook : IDisposable
{
    /// <summary>After a bind fires, swallow other binds for a short window (Ctrl+Alt+Win ≈ Ctrl+Alt).</summary>
    private const long FireCooldownMs = 300;

    /// <summary>
    /// The SYS variants arrive while Alt is involved, so "down" and "up" each accept two message
    /// codes.
    /// </summary>
    private const int WM_KEYDOWN = 0x0100;
    private const int WM_KEYUP = 0x0101;
    private const int WM_SYSKEYDOWN = 0x0104;
    private const int WM_SYSKEYUP = 0x0105;

    /// <summary>
    /// One instance per process, built on the first read of Shared.
    /// </summary>
    private static readonly Lazy<GlobalKeyboardHook> LazyShared = new(() => new GlobalKeyboardHook());

    /// <summary>
    /// Guards the four modifier flags and _heldVk, which the hook thread writes and the action
    /// thread reads; it also serializes the binding scan and cooldown in TryFireWinChordsCore.
    /// </summary>
    private readonly object _modGate = new();
    private nint _hook = nint.Zero;
    /// <summary>
    /// Keeps the delegate handed to SetWindowsHookEx referenced, so it cannot be collected while
    /// native code may still call it.
    /// </summary>
    private NativeMethods.LowLevelKeyboardProc? _proc;
    /// <summary>
    /// Replaced as a whole array and never mutated, so readers take one snapshot reference and
    /// iterate it without locking.
    /// </summary>
    private volatile (string Action, HotkeyChord Chord)[] _winBindings = Array.Empty<(string, HotkeyChord)>();
    private volatile bool _escapeEnabled;

    private bool _ctrl;
    private bool _alt;
    private bool _shift;
    private bool _win;
    /// <summary>The key last pressed and not yet released; a key-down of it again is auto-repeat.</summary>
    private int _heldVk;

    /// <summary>
    /// Win chords and Escape keep separate cooldown ticks, so firing one does not block the other.
    /// </summary>
    private long _lastWinFireTick;
    private long _lastEscapeFireTick;
    /// <summary>
    /// Bumped on every new assembly and on every fire; queued attempts carrying an older value exit
    /// at once.
    /// </summary>
    private int _assemblyGeneration;

    /// <summary>Delayed checks while Win+Alt+P (and similar) assemble; later steps cover slow state sync.</summary>
    private static readonly int[] AssemblyRetryDelaysMs = { 0, 50, 100, 150, 200 };

    private bool _disposed;

    public static GlobalKeyboardHook Shared => LazyShared.Value;

    public event Action<string>? WinChordTriggered;
    public event Action? EscapePressed;

    public void SetWinBindings(IEnumerable<(string Action, HotkeyChord Chord)> bindings)
    {
        // Sorted by ModifierScore descending, e.g. Ctrl+Alt+Shift (1+2+4=7) before Ctrl+Alt
        // (1+2=3), so TryFireWinChordsCore checks higher-scoring bindings first.
        _winBindings = bindings
            .OrderByDescending(b => ModifierScore(b.Chord))
            .ToArray();
        SyncHook();
    }

    public void ClearWinBindings()
    {
        // An empty array, with Escape also disabled, makes SyncHook remove the hook.
        _winBindings = Array.Empty<(string, HotkeyChord)>();
        SyncHook();
    }

    public void SetEscapeEnabled(bool enabled)
    {
        _escapeEnabled = enabled;
        SyncHook();
    }

    private void SyncHook()
    {
        // With nothing to catch, the hook is removed so keystrokes no longer pass through this
        // process.
        if (_winBindings.Length == 0 && !_escapeEnabled)
        {
            RemoveHook();
            return;
        }

        EnsureHook();
    }

    private void EnsureHook()
    {
        // A second call while hooked returns without installing another hook.
        if (_hook != nint.Zero)
            return;

        _proc = HookCallback;
        var lastError = 0;
        // Installed on the message-pumping hook thread, because a low-level hook's callback is
        // delivered on the thread that installed it.
        KeyboardHookThread.Shared.Invoke(() =>
        {
            using var proc = Process.GetCurrentProcess();
            using var module = proc.MainModule;
            // A null module name makes GetModuleHandle return the process's own executable module.
            var hMod = NativeMethods.GetModuleHandle(module?.ModuleName);
            _hook = NativeMethods.SetWindowsHookEx(NativeMethods.WH_KEYBOARD_LL, _proc!, hMod, 0);
            // Read here, on the thread where the call ran.
            lastError = Marshal.GetLastWin32Error();
        });
        // On failure _hook stays zero, so a later SyncHook call attempts the install again.
        if (_hook == nint.Zero)
        {
            AppLogger.Error($"Global keyboard hook failed: Win32={lastError}");
            return;
        }

        AppLogger.Info("Global keyboard hook active (Win chords + Esc)");
    }

    private void RemoveHook()
    {
        if (_hook == nint.Zero)
            return;

        // Unhooked on the hook thread as well, matching where it was installed.
        KeyboardHookThread.Shared.Invoke(() =>
        {
            NativeMethods.UnhookWindowsHookEx(_hook);
            _hook = nint.Zero;
        });
        _proc = null;
        lock (_modGate)
        {
            // Key-ups that arrive while unhooked are never seen, so without this reset a modifier
            // could stay marked as down once the hook returns.
            _ctrl = _alt = _shift = _win = false;
        }
    }

    /// <summary>
    /// Runs on the hook thread for every keystroke system-wide, so it only updates state and queues
    /// work; matching happens later on the action thread.
    /// </summary>
    private nint HookCallback(int nCode, nint wParam, nint lParam)
    {
        // A negative nCode must go straight to CallNextHookEx without processing.
        if (nCode >= 0 && lParam != nint.Zero)
        {
            var kb = Marshal.PtrToStructure<NativeMethods.KbdLlHookStruct>(lParam);
            var vk = (int)kb.vkCode;
            var msg = (int)wParam;
            var down = msg == WM_KEYDOWN || msg == WM_SYSKEYDOWN;
            var up = msg == WM_KEYUP || msg == WM_SYSKEYUP;

            if (down || up)
            {
                bool repeat;
                lock (_modGate)
                {
                    // Example: holding Alt sends repeated key-downs of the same code; the first
                    // one stores it in _heldVk, and each later one finds vk == _heldVk, so repeat
                    // is true.
                    repeat = down && vk == _heldVk;
                    // A key-down records the key; a key-up clears it only when it is the held key,
                    // so releasing an older key keeps the latest one tracked.
                    _heldVk = down ? vk : vk == _heldVk ? 0 : _heldVk;
                    UpdateModifier(vk, down);
                }

                if (down)
                {
                    // Escape is swallowed only while enabled and out of cooldown; a second Escape
                    // within 300 ms passes on to Windows.
                    if (_escapeEnabled
                        && vk == NativeMethods.VK_ESCAPE
                        && TryConsumeCooldown(ref _lastEscapeFireTick))
                    {
                        var esc = EscapePressed;
                        if (esc != null)
                            HotkeyActionThread.Shared.Enqueue(() => esc());
                        // A nonzero return stops Escape from reaching the rest of the hook chain
                        // and the focused window.
                        return 1;
                    }

                    // Only a fresh press of a modifier key starts an assembly, not its auto-repeat;
                    // the key still passes on to Windows.
                    if (IsChordTriggerKey(vk) && !repeat)
                        ScheduleChordAssembly(vk);
                }
            }
        }

        // Every other key, including the modifiers that start Win chords, is passed on unchanged.
        return NativeMethods.CallNextHookEx(_hook, nCode, wParam, lParam);
    }

    /// <summary>
    /// Win+Alt+P must not fire until modifiers have formed — the second key is usually non-modifier.
    /// Win/modifier triggers fire here so P/R/B are not swallowed before modifiers exist.
    /// </summary>
    private void ScheduleChordAssembly(int triggerVk)
    {
        if (_winBindings.Length == 0)
            return;

        // Each attempt captures this generation; a newer press or a fire bumps the counter, so
        // older attempts return at their first check.
        var generation = Interlocked.Increment(ref _assemblyGeneration);
        for (var i = 0; i < AssemblyRetryDelaysMs.Length; i++)
        {
            var delayMs = AssemblyRetryDelaysMs[i];
            var isLast = i == AssemblyRetryDelaysMs.Length - 1;

            if (delayMs == 0)
            {
                HotkeyActionThread.Shared.Enqueue(() => TryAssemblyAttempt(generation, triggerVk, isLast));
                continue;
            }

            // ScheduleDelayed sleeps on the single action thread before each attempt, so the
            // delays add up: attempts land about 0, 50, 150, 300 and 500 ms after the press, and
            // later queued work waits behind the sleeps.
            HotkeyActionThread.Shared.ScheduleDelayed(delayMs, () => TryAssemblyAttempt(generation, triggerVk, isLast));
        }
    }

    private void TryAssemblyAttempt(int generation, int triggerVk, bool isLastAttempt)
    {
        if (generation != _assemblyGeneration)
            return;

        if (TryFireWinChordsCore())
            return;

        // Only the final attempt logs, so one unmatched press writes at most one warning.
        if (isLastAttempt)
            LogChordMissed(triggerVk);
    }

    private void UpdateModifier(int vk, bool down)
    {
        // One flag per modifier covers the generic code and both sided codes, so releasing either
        // side clears it; the Effective* methods also consult async key state.
        switch (vk)
        {
            case NativeMethods.VK_SHIFT or NativeMethods.VK_LSHIFT or NativeMethods.VK_RSHIFT:
                _shift = down;
                break;
            case NativeMethods.VK_CONTROL or NativeMethods.VK_LCONTROL or NativeMethods.VK_RCONTROL:
                _ctrl = down;
                break;
            case NativeMethods.VK_MENU or NativeMethods.VK_LMENU or NativeMethods.VK_RMENU:
                _alt = down;
                break;
            case NativeMethods.VK_LWIN or NativeMethods.VK_RWIN:
                _win = down;
                break;
        }
    }

    private bool TryFireWinChordsCore()
    {
        // Snapshot of the volatile field, so a concurrent SetWinBindings does not change the array
        // mid-scan.
        var bindings = _winBindings;
        if (bindings.Length == 0)
            return false;

        bool ctrl, alt, shift, win;
        lock (_modGate)
        {
            // Async state is read here on the action thread, some time after the press, so
            // modifiers whose tracked flags were missed still count.
            ctrl = EffectiveCtrl();
            alt = EffectiveAlt();
            shift = EffectiveShift();
            win = EffectiveWin();

            foreach (var (action, chord) in bindings)
            {
                if (!ChordMatches(chord, ctrl, alt, shift, win))
                    continue;

                // During cooldown a match still returns true, which ends this press's attempts
                // without firing.
                if (!TryConsumeCooldown(ref _lastWinFireTick))
                    return true;

                // Bumping the generation makes the remaining queued attempts of this press exit.
                Interlocked.Increment(ref _assemblyGeneration);
                AppLogger.Info($"Win-key hotkey: {action}");

                var handler = WinChordTriggered;
                // The handler runs in a later queue item, after this lock is released.
                if (handler != null)
                    HotkeyActionThread.Shared.Enqueue(() => handler(action));
                return true;
            }
        }

        return false;
    }

    private void LogChordMissed(int triggerVk)
    {
        lock (_modGate)
        {
            // Logging both the tracked and the effective values shows whether the tracked flags or
            // the async state disagreed on a miss.
            AppLogger.Warn(
                $"Win-key chord missed after assembly (vk=0x{triggerVk:X2}): " +
                $"tracked ctrl={_ctrl} win={_win} | effective ctrl={EffectiveCtrl()} win={EffectiveWin()}");
        }
    }

    /// <summary>Tracked keys plus async key state — Ctrl+Win can be missed when using sided variants only.</summary>
    private bool EffectiveCtrl() =>
        _ctrl
        || IsAsyncDown(NativeMethods.VK_CONTROL)
        || IsAsyncDown(NativeMethods.VK_LCONTROL)
        || IsAsyncDown(NativeMethods.VK_RCONTROL);

    private bool EffectiveAlt() =>
        _alt
        || IsAsyncDown(NativeMethods.VK_MENU)
        || IsAsyncDown(NativeMethods.VK_LMENU)
        || IsAsyncDown(NativeMethods.VK_RMENU);

    private bool EffectiveShift() =>
        _shift
        || IsAsyncDown(NativeMethods.VK_SHIFT)
        || IsAsyncDown(NativeMethods.VK_LSHIFT)
        || IsAsyncDown(NativeMethods.VK_RSHIFT);

    private bool EffectiveWin() =>
        _win
        || IsAsyncDown(NativeMethods.VK_LWIN)
        || IsAsyncDown(NativeMethods.VK_RWIN);

    /// <summary>
    /// The high bit of GetAsyncKeyState is set while the key is down at the time of the call.
    /// </summary>
    private static bool IsAsyncDown(int vk) =>
        (NativeMethods.GetAsyncKeyState(vk) & 0x8000) != 0;

    /// <summary>
    /// Only modifier keys start an assembly, because the chords matched here have a Windows key as
    /// their trigger; a letter press never schedules attempts.
    /// </summary>
    private static bool IsChordTriggerKey(int vk) =>
        vk is NativeMethods.VK_SHIFT or NativeMethods.VK_CONTROL or NativeMethods.VK_MENU
            or NativeMethods.VK_LSHIFT or NativeMethods.VK_RSHIFT
            or NativeMethods.VK_LCONTROL or NativeMethods.VK_RCONTROL
            or NativeMethods.VK_LMENU or NativeMethods.VK_RMENU
            or NativeMethods.VK_LWIN or NativeMethods.VK_RWIN;

    private static bool ChordMatches(HotkeyChord chord, bool ctrl, bool alt, bool shift, bool win)
    {
        // Only chords whose trigger key is a Windows key can match here.
        if (chord.Key is not (Keys.LWin or Keys.RWin))
            return false;

        // Ctrl, Alt and Shift must match exactly and a Windows key must be down; chord.Win is not
        // compared. Example: a Win+Alt binding (Key LWin, Alt true) fails while Shift is also
        // held.
        return chord.Ctrl == ctrl && chord.Alt == alt && chord.Shift == shift && win;
    }

    private static bool TryConsumeCooldown(ref long lastFireTick)
    {
        // Example: with the last fire at 10,000 ms, a call at 10,200 gives 200 < 300 and returns
        // false with the tick unchanged; a call at 10,350 returns true and stores 10,350.
        var now = Environment.TickCount64;
        if (now - lastFireTick < FireCooldownMs)
            return false;
        lastFireTick = now;
        return true;
    }

    /// <summary>
    /// Bit weights give each modifier set a distinct score from 0 to 15; Win alone outweighs the
    /// other three together.
    /// </summary>
    private static int ModifierScore(HotkeyChord c) =>
        (c.Ctrl ? 1 : 0) + (c.Alt ? 2 : 0) + (c.Shift ? 4 : 0) + (c.Win ? 8 : 0);

    public void Dispose()
    {
        // Only removes the hook; subscribers to the events stay attached.
        if (_disposed)
            return;
        _disposed = true;
        RemoveHook();
    }
}
