using System.Diagnostics;
using System.IO;
using SELVILOR.App.Config;
using SELVILOR.App.Localization;

namespace SELVILOR.App.Services;

/// <summary>Legal documents shown in the tray (EULA / Privacy / Third-party models).</summary>
public enum LegalDocumentKind
{
    /// <summary>
    /// Eula is 0, so it is the default kind.
    /// </summary>
    Eula,
    Privacy,
    ThirdParty,
}

/// <summary>
/// EULA / Privacy / Third-party documents (tray "View conditions" entry). Resolved
/// from the install folder first, then the user-data folder:
/// <c>content/legal/{name}.{hu|en}.txt</c> — the matching
/// language version (fallback: HU). Versioning: <c>Documents/EulaVersion.md</c> +
/// Git tag <c>eula-vX.Y</c>.
/// </summary>
public static class LegalDocuments
{
    /// <summary>
    /// Also the required Privacy version; changing it forces re-acceptance through NeedsAcceptance.
    /// </summary>
    public const string CurrentVersion = "2.5";

    /// <summary>
    /// The public archive of the EULA text — served for EVERY version at
    /// <c>{WebArchiveBaseUrl}{version}/{eula,privacy,third-party-models}.html</c>.
    /// </summary>
    public const string WebArchiveBaseUrl = "https://product-site.example/legal/archive/";

    /// <summary>
    /// The ThirdParty document's own version — it versions separately from the
    /// EULA (changes with the engine/model list); the acceptance state's
    /// `leg_third_party_version` column stores this.
    /// </summary>
    public const string ThirdPartyCurrentVersion = "2.0";

    private static readonly LegalDocumentKind[] AllKinds =
    {
        LegalDocumentKind.Eula,
        LegalDocumentKind.Privacy,
        LegalDocumentKind.ThirdParty,
    };

    /// <summary>True if the current EULA version has not been accepted (startup gate).</summary>
    public static bool NeedsAcceptance(LegalAcceptanceConfig? legal)
        => legal is null
           || !string.Equals(legal.EulaVersion, CurrentVersion, StringComparison.Ordinal)
                || !string.Equals(legal.PrivacyVersion, CurrentVersion, StringComparison.Ordinal)
                || !string.Equals(legal.ThirdPartyVersion, ThirdPartyCurrentVersion, StringComparison.Ordinal);

    /// <summary>Records the current versions + the acceptance time (mutates the given config — the caller persists it).</summary>
    public static void RecordAcceptance(LegalAcceptanceConfig legal)
    {
        legal.EulaVersion = CurrentVersion;
        legal.PrivacyVersion = CurrentVersion;
        legal.ThirdPartyVersion = ThirdPartyCurrentVersion;
        legal.AcceptedAtUtc = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// The legal acceptance: storing the accepted text VERSIONS alone is weak
    /// evidence — each accepted version gets its
    /// OWN folder with a COPY of all three documents (both languages), so a
    /// later question can be answered with the exact text the user accepted.
    /// Files that already exist in the folder are not re-copied. Returns the folder,
    /// or <c>null</c> if nothing could be saved (missing source documents).
    /// </summary>
    public static string? SaveAcceptedCopies(LegalAcceptanceConfig legal)
        => SaveAcceptedCopies(AcceptedCopiesRoot, legal, (kind, lang) => ResolvePath(kind, lang));

    internal static string? SaveAcceptedCopies(
        string acceptedRoot,
        LegalAcceptanceConfig legal,
        Func<LegalDocumentKind, string, string?> resolveSource)
    {
        // Null when a version fails IsSafeVersion, so an unvalidated value is never used as a path
        // segment.
        string? versionFolder = AcceptedFolderName(legal);
        if (versionFolder is null) return null;

        string dir = Path.Combine(acceptedRoot, versionFolder);
        try
        {
            Directory.CreateDirectory(dir);
            int saved = 0;
            foreach (LegalDocumentKind kind in AllKinds)
            {
                foreach (string lang in new[] { "hu", "en" })
                {
                    string? source = resolveSource(kind, lang);
                    if (source is null || !File.Exists(source)) continue;
                    string target = Path.Combine(dir, ResolveFileName(kind, lang));
                    // Existing copies are kept, so the text stored for an accepted version is not
                    // replaced later; they still count toward saved.
                    if (!File.Exists(target)) File.Copy(source, target);
                    saved++;
                }
            }
            AppLogger.Info($"Accepted legal documents saved ({saved} file(s)): {dir}");
            // Returns null when no source document existed at all, even though the empty folder
            // has been created.
            return saved > 0 ? dir : null;
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Could not save accepted legal documents: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// The accepted-copy folder for the given state, or <c>null</c> if there is
    /// none (never accepted, or no saved EULA copy in the folder).
    /// </summary>
    public static string? AcceptedCopyFolder(LegalAcceptanceConfig? legal)
        => AcceptedCopyFolder(AcceptedCopiesRoot, legal);

    internal static string? AcceptedCopyFolder(string acceptedRoot, LegalAcceptanceConfig? legal)
    {
        string? name = legal is null ? null : AcceptedFolderName(legal);
        if (name is null) return null;
        string dir = Path.Combine(acceptedRoot, name);
        // The folder counts as valid only if an EULA copy exists in either language; privacy or
        // third-party copies alone are not enough.
        bool any = File.Exists(Path.Combine(dir, ResolveFileName(LegalDocumentKind.Eula, "hu")))
            || File.Exists(Path.Combine(dir, ResolveFileName(LegalDocumentKind.Eula, "en")));
        return any ? dir : null;
    }

    /// <summary>The web archive page for the version actually accepted (or the archive index).</summary>
    public static string AcceptedVersionWebUrl(LegalAcceptanceConfig? legal)
        => legal is not null && IsSafeVersion(legal.EulaVersion)
            ? WebArchiveBaseUrl + legal.EulaVersion + "/eula.html"
            : WebArchiveBaseUrl;

    private static string AcceptedCopiesRoot
        => Path.Combine(AppPaths.DataRoot, "legal", "accepted");

    /// <summary>
    /// The folder name of an accepted-documents copy, or <c>null</c> when a
    /// version is missing or invalid. Folder names are built from the EULA and the
    /// third-party versions — both are validated (digits/dots only) before use.
    /// </summary>
    internal static string? AcceptedFolderName(LegalAcceptanceConfig legal)
    {
        // Both versions go into the folder name; e.g. EULA "2.5" and third-party "2.0" give
        // "2.5_2.0".
        if (!IsSafeVersion(legal.EulaVersion) || !IsSafeVersion(legal.ThirdPartyVersion))
            return null;
        return legal.EulaVersion + "_" + legal.ThirdPartyVersion;
    }

    /// <summary>Security: only digits/dots + a length cap.</summary>
    internal static bool IsSafeVersion(string? version)
        => !string.IsNullOrWhiteSpace(version)
           && version.Length <= 16
           && version.All(c => char.IsAsciiDigit(c) || c == '.');

    /// <summary>Matching language filename within the documents folder.</summary>
    public static string ResolveFileName(LegalDocumentKind kind, string language)
    {
        // Any language other than "en", including null, maps to Hungarian.
        string lang = string.Equals(language, "en", StringComparison.OrdinalIgnoreCase) ? "en" : "hu";
        return kind switch
        {
            LegalDocumentKind.Eula => $"eula.{lang}.txt",
            LegalDocumentKind.Privacy => $"privacy.{lang}.txt",
            LegalDocumentKind.ThirdParty => $"third-party-models.{lang}.txt",
            _ => throw new ArgumentOutOfRangeException(nameof(kind)),
        };
    }

    /// <summary>Full path of the matching legal file (install folder first, then user data).</summary>
    public static string? ResolvePath(LegalDocumentKind kind, string language)
    {
        string fileName = ResolveFileName(kind, language);
        // The install folder takes precedence over a copy in user data with the same name.
        foreach (string root in new[] { AppPaths.InstallRoot, AppPaths.DataRoot })
        {
            string path = Path.Combine(root, "content", "legal", fileName);
            if (File.Exists(path)) return path;
        }
        return null;
    }

    public static string ReadText(LegalDocumentKind kind, string language)
    {
        string? path = ResolvePath(kind, language);
        if (path is null) return Lang.T("legal_document_missing");
        // Normalize LF-only files for a proper multi-line display.
        return File.ReadAllText(path).Replace("\r\n", "\n").Replace("\n", "\r\n");
    }

    public static void OpenExternal(LegalDocumentKind kind, string language)
    {
        string? path = ResolvePath(kind, language);
        if (path is null) return;
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }
}
