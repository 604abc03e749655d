/*
 * Checks that HotkeyChord parses token lists and key data into modifiers plus one trigger key,
 * builds its display text and native modifier flags, treats Win+modifier chords specially, and
 * round-trips through ToKeyList.
 */
using SELVILOR.App.Hotkeys;

namespace SELVILOR.App.Tests;

public class HotkeyChordTests
{
    [Fact]
    public void Tokens_parse_into_modifiers_and_a_trigger_key()
    {
        // Tokens are trimmed and case-insensitive, an empty token is skipped, and "Page Down" with
        // a space maps to PageDown.
        var chord = HotkeyChord.TryParse(new[] { "ctrl", " Shift ", "", "Page Down" })!;
        Assert.True(chord.Ctrl && chord.Shift && !chord.Alt && !chord.Win);
        Assert.Equal(Keys.PageDown, chord.Key);
        Assert.Equal($"Ctrl + Shift + {Keys.PageDown}", chord.DisplayText);
        Assert.Equal(0x4000u | 0x0002u | 0x0004u, chord.ModifiersNative);

        // A lower-case letter gives the key code of its upper-case character; a digit gives the
        // D-prefixed key.
        Assert.Equal((Keys)'Ö', HotkeyChord.TryParse(new[] { "Alt", "ö" })!.Key);
        Assert.Equal(Keys.D1, HotkeyChord.TryParse(new[] { "Ctrl", "1" })!.Key);
    }

    [Fact]
    public void A_pure_windows_chord_becomes_the_windows_key_and_modifiers_alone_give_null()
    {
        // With Win plus another modifier and no other key, the Windows key itself becomes the
        // trigger, and Win is no longer a modifier flag.
        var chord = HotkeyChord.TryParse(new[] { "Win", "Alt" })!;
        Assert.Equal(Keys.LWin, chord.Key);
        Assert.False(chord.Win);
        Assert.True(chord.UsesWindowsKeyChord);
        Assert.Equal(0x4000u | 0x0001u, chord.ModifiersNative);

        // A modifier key used as the trigger, or no tokens at all, gives null.
        Assert.Null(HotkeyChord.TryParse(new[] { "Ctrl", "ShiftKey" }));
        Assert.Null(HotkeyChord.TryParse(Array.Empty<string>()));
    }

    [Fact]
    public void Key_data_of_a_press_round_trips_through_its_key_list()
    {
        var pressed = HotkeyChord.FromKeyData(Keys.Control | Keys.Alt | Keys.Space);
        Assert.True(pressed.IsValid);
        // The parsed chord equals the pressed one and has the same hash, so chords can serve as
        // dictionary keys.
        Assert.Equal(pressed, HotkeyChord.TryParse(pressed.ToKeyList()));
        Assert.Equal(pressed.GetHashCode(), HotkeyChord.TryParse(pressed.ToKeyList())!.GetHashCode());

        // F12's and the bracket keys' codes hold the Windows keys' bits; they are no Win modifier.
        Assert.Equal("Ctrl + F12", HotkeyChord.FromKeyData(Keys.Control | Keys.F12).DisplayText);

        // Key data made only of modifiers leaves no trigger key, so the chord is not valid.
        var modifierOnly = HotkeyChord.FromKeyData(Keys.Control | Keys.ShiftKey);
        Assert.Equal(Keys.None, modifierOnly.Key);
        Assert.False(modifierOnly.IsValid);
    }
}
