/*
 * Builds the tray icon from BrandingArt on the first call, then returns that same cached Icon on
 * every later call.
 */
using System.Drawing;

namespace SELVILOR.App.UI;

public static class TrayIconFactory
{
    private static Icon? _cached;

    public static Icon CreateIcon()
    {
        _cached ??= BrandingArt.CreateIcon();
        return _cached;
    }
}
