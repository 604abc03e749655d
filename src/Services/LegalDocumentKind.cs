using SELVILOR.App.Config;

namespace SELVILOR.App.Services;

public enum LegalDocumentKind
{
    /// <summary>
    /// Eula is 0, so it is the default kind.
    /// </summary>
    Eula,
    Privacy,
    ThirdParty,
}
