namespace SELVILOR.App.Config;

/// <summary>The dictation profile ids: dictate in Hungarian or English, or translate Hungarian into English.</summary>
public static class DictationProfile
{
    /// <summary>A known id (trimmed, any case) stays; anything else is the Hungarian dictation.</summary>
    public static string Normalize(string? profileId)
    {
        var id = profileId?.Trim().ToLowerInvariant();
        return id is CloudLightModes.DictateEn or CloudLightModes.TranslateHuEn ? id : CloudLightModes.DictateHu;
    }

    public static bool IsTranslate(string? profileId)
        => string.Equals(profileId?.Trim(), CloudLightModes.TranslateHuEn, StringComparison.OrdinalIgnoreCase);
}
