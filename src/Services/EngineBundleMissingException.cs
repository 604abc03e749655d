using SELVILOR.App.Localization;

namespace SELVILOR.App.Services;

/// <summary>An engine's bundle is missing from the install folder; the message asks the user to reinstall.</summary>
internal sealed class EngineBundleMissingException(string engineName, string bundleDir)
    : Exception(Lang.T("bootstrap_engine_missing", engineName, bundleDir));
