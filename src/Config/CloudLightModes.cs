/*
 * String identifiers for three cloud light modes: two dictation modes and one translation mode.
 */
namespace SELVILOR.App.Config;

public static class CloudLightModes
{
    public const string DictateHu = "dictate_hu";
    public const string DictateEn = "dictate_en";
    public const string TranslateHuEn = "translate_hu_en";
}
