/*
 * Tells whether a span text[start..end) is glued into a longer token by checking only the
 * character before start and the one at end.
 */
namespace SELVILOR.App.Services;

internal static class NonWordBoundary
{
    public static bool IsEmbeddedInNonWord(string text, int start, int end)
    {
        if (start > 0 && IsNonWordJoiner(text, start - 1, before: true))
            return true;

        if (end < text.Length && IsNonWordJoiner(text, end, before: false))
            return true;

        return false;
    }

    private static bool IsNonWordJoiner(string text, int index, bool before)
    {
        var c = text[index];

        // WIZ-2026, WG-850, figyelő.1 — ne legyen külön ellenőrzési szó
        if (char.IsDigit(c))
            return true;

        // In "WG-850" the span "WG" is followed by '-', so it is embedded; in "Wiz. x" the '.'
        // after "Wiz" has a space beyond it, so it is not.
        if (c is '-' or '/' or '_' or '.' or
            '\'' or '’' or '@' or ':' or '#' or '=' or '+' or '~' or '\\')
        {
            // Pont/: ha után hely vagy pont van, nincs alszó-cím (pl. "Wiz. x")
            if (c is '.' or ':')
            {
                var ni = before ? index - 1 : index + 1;
                if (ni >= 0 && ni < text.Length && char.IsLetterOrDigit(text[ni]))
                    return true;
                return false;
            }

            return true;
        }

        return false;
    }
}
