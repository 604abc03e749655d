using System.Windows.Forms;

namespace SELVILOR.App.Hotkeys;

/// <summary>
/// A chord the user assigned: modifiers + an optional non-modifier trigger key.
/// Built from KeyEventArgs.KeyData (which combines modifiers with Keys.KeyCode) and
/// converted into a Win32 RegisterHotKey binding.
/// </summary>
public sealed class HotkeyChord : IEquatable<HotkeyChord>
{
    public bool Ctrl { get; init; }
    public bool Shift { get; init; }
    public bool Alt { get; init; }
    public bool Win { get; init; }

    /// <summary>The non-modifier key. May be Keys.None when only modifiers are pressed (invalid for saving).</summary>
    public Keys Key { get; init; }

    /// <summary>
    /// A lone Windows key counts as valid, because it is itself the trigger key.
    /// </summary>
    public bool IsValid => Key != Keys.None && (Ctrl || Shift || Alt || Win || Key is Keys.LWin or Keys.RWin);

    /// <summary>Win+Alt+key (etc.) — must use a global LL keyboard hook; RegisterHotKey reports "already in use".</summary>
    public bool UsesWindowsKeyChord => Key is Keys.LWin or Keys.RWin;

    /// <summary>Build a chord from the live data of a key press (modifiers + key code).</summary>
    public static HotkeyChord FromKeyData(Keys keyData)
    {
        // Masks off the modifier bits, leaving only the key code.
        var key = keyData & Keys.KeyCode;

        var hasWin = key is Keys.LWin or Keys.RWin;
        // A modifier key pressed alone is not a trigger key, so key becomes None.
        var hasModifier = key is Keys.ControlKey or Keys.ShiftKey or Keys.Menu or Keys.LWin or Keys.RWin;
        if (hasModifier)
            key = Keys.None;

        var ctrl = keyData.HasFlag(Keys.Control);
        var shift = keyData.HasFlag(Keys.Shift);
        var alt = keyData.HasFlag(Keys.Alt);

        // A Windows key pressed together with other modifiers becomes the trigger key.
        if (key == Keys.None && hasWin && (ctrl || shift || alt))
            key = Keys.LWin;

        // When Windows is the trigger key, the Win flag stays false so Win is not listed twice.
        var winIsKey = key is Keys.LWin or Keys.RWin;

        return new HotkeyChord
        {
            Ctrl = ctrl,
            Shift = shift,
            Alt = alt,
            Win = !winIsKey && hasWin,
            Key = key,
        };
    }

    /// <summary>Build from OS key-chord tokens (e.g. "Ctrl", "Shift", "Space").</summary>
    public static HotkeyChord? TryParse(IReadOnlyList<string> parts)
    {
        if (parts.Count == 0)
            return null;

        bool ctrl = false, shift = false, alt = false, win = false;
        Keys? key = null;

        // Tokens that are empty or only spaces are skipped.
        foreach (var raw in parts)
        {
            var token = raw.Trim();
            // Later tokens override earlier ones, so "A","B" gives B.
            if (token.Length == 0)
                continue;

            switch (token.ToLowerInvariant())
            {
                case "ctrl" or "control":
                    ctrl = true;
                    break;
                case "shift":
                    shift = true;
                    break;
                case "alt":
                    alt = true;
                    break;
                case "win" or "windows":
                    win = true;
                    break;
                default:
                {
                    // The second parse strips spaces, so "Page Down" becomes PageDown. A single
                    // character is not parsed, so a digit is not read as a raw key value.
                    if (token.Length > 1 && (Enum.TryParse<Keys>(token, ignoreCase: true, out var parsed)
                        || Enum.TryParse<Keys>(token.Replace(" ", ""), ignoreCase: true, out parsed)))
                    {
                        // A parsed modifier key is dropped rather than treated as the trigger key.
                        key = parsed is Keys.ControlKey or Keys.ShiftKey or Keys.Menu or Keys.LWin or Keys.RWin
                            ? null
                            : parsed;
                        continue;
                    }

                    // A single character is used as its upper-case virtual key code ("1" is D1).
                    if (token.Length == 1)
                        key = (Keys)char.ToUpperInvariant(token[0]);
                    break;
                }
            }
        }

        // Pure modifier chord (e.g. "Win+Alt") — not supported by RegisterHotKey/LL hook as-is.
        // Downgrade to a trigger key so it still registers.
        if (key == null && win)
        {
            key = Keys.LWin;
            win = false;
        }

        // Modifiers with no trigger key (e.g. "Ctrl","Shift") give null.
        if (key == null)
            return null;

        return new HotkeyChord
        {
            Ctrl = ctrl,
            Shift = shift,
            Alt = alt,
            Win = win,
            Key = key.Value,
        };
    }

    /// <summary>Tokens the OS key chord representation uses (e.g. ["Ctrl", "Shift", "Space"]).</summary>
    public List<string> ToKeyList()
    {
        var list = new List<string>();
        if (Ctrl) list.Add("Ctrl");
        if (Shift) list.Add("Shift");
        if (Alt) list.Add("Alt");
        if (Win) list.Add("Win");
        if (Key is Keys.LWin or Keys.RWin)
            list.Add("Win");
        else if (Key != Keys.None)
            list.Add(Key.ToString());
        return list;
    }

    public string DisplayText => string.Join(" + ", ToKeyList());

    // --- Win32 RegisterHotKey conversion ---------------------------------

    public uint ModifiersNative
    {
        get
        {
            const uint MOD_NOREPEAT = 0x4000;
            const uint MOD_ALT = 0x0001;
            const uint MOD_CONTROL = 0x0002;
            const uint MOD_SHIFT = 0x0004;
            const uint MOD_WIN = 0x0008;

            uint mods = MOD_NOREPEAT;
            if (Alt) mods |= MOD_ALT;
            if (Ctrl) mods |= MOD_CONTROL;
            if (Shift) mods |= MOD_SHIFT;
            // A Windows trigger key adds no MOD_WIN flag, because the key itself is the Windows
            // key.
            if (Win && Key is not (Keys.LWin or Keys.RWin))
                mods |= MOD_WIN;
            return mods;
        }
    }

    /// <summary>
    /// The Keys value is the Win32 virtual-key code.
    /// </summary>
    public uint VirtualKey => (uint)Key;

    public bool Equals(HotkeyChord? other)
    {
        if (other is null) return false;
        return Ctrl == other.Ctrl && Shift == other.Shift && Alt == other.Alt && Win == other.Win && Key == other.Key;
    }

    public override bool Equals(object? obj) => Equals(obj as HotkeyChord);

    public override int GetHashCode() => HashCode.Combine(Ctrl, Shift, Alt, Win, Key);
}
