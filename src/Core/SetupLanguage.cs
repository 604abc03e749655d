/*
 * Takes a language option from command-line arguments and, when one is present, applies it live
 * and saves it to the config; otherwise nothing is loaded or saved.
 */
using SELVILOR.App.Config;
using SELVILOR.App.Localization;

namespace SELVILOR.App.Core;

/// <summary>
/// Applies the wizard's chosen language before any screen is built.
/// </summary>
internal static class SetupLanguage
{
    public static void ApplyFromArgs(string[] args, ConfigService configService)
    {
        var requested = TryParse(args);
        if (requested is null) return;

        var config = configService.Load(createIfMissing: true);
        config.Ui.Language = requested;
        Lang.Set(requested);
        configService.Save(config);
        AppLogger.Info("Setup language: " + requested);
    }

    public static string? TryParse(string[] args)
    {
        // The first match wins, as either "--lang=de" or "--lang de", matched case-insensitively.
        // A trailing "--lang" with no value is skipped, and scanning continues.
        for (int i = 0; i < args.Length; i++)
        {
            var arg = args[i];
            if (arg.StartsWith("--lang=", StringComparison.OrdinalIgnoreCase))
                return Lang.Normalize(arg["--lang=".Length..]);

            if (arg.Equals("--lang", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                return Lang.Normalize(args[i + 1]);
        }
        return null;
    }
}
