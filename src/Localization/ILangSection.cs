namespace SELVILOR.App.Localization;

/// <summary>Contributes this section's per-key (hu, en) entries to the <see cref="Lang"/> catalog.</summary>
internal interface ILangSection
{
    /// <summary>
    /// Each call registers one key together with its hu and en entries.
    /// </summary>
    void Register(Action<string, string, string> both);
}
