/*
 * Lets the user pick the data folder and switches the app to it. When the root actually changes,
 * existing user data is moved and a new ConfigService is handed back through the ref parameter, so
 * later loads and saves use the new location. The standard subfolders are then created.
 */
using SELVILOR.App.Config;
using SELVILOR.App.UI;

namespace SELVILOR.App.Core;

internal static class DataRootSelectionGate
{
    /// <summary>Shows the data-folder picker on first startup or when the user has not chosen a location yet.</summary>
    public static bool EnsureSelected(ref ConfigService configService, IWin32Window? owner)
    {
        // Only Continue counts as success here, so both Back and Abort become false.
        return EnsureSelectedStep(ref configService, owner, forceShow: false) == WizardStepResult.Continue;
    }

    public static WizardStepResult EnsureSelectedStep(ref ConfigService configService, IWin32Window? owner, bool forceShow)
    {
        if (!forceShow && !AppPaths.NeedsDataRootSelection)
        {
            return WizardStepResult.Continue;
        }

        using var picker = new DataFolderPickerForm(true);
        var result = picker.ShowDialog(owner);
        // Cancel maps to Back so the wizard can step backward; any other non-OK result aborts.
        if (result == DialogResult.Cancel)
        {
            return WizardStepResult.Back;
        }

        if (result != DialogResult.OK)
        {
            return WizardStepResult.Abort;
        }

        var oldDataRoot = AppPaths.DataRoot;
        AppPaths.ConfigureDataRoot(picker.SelectedPath);
        var newDataRoot = AppPaths.DataRoot;
        // The comparison ignores case, so picking the same folder with different casing moves no
        // data.
        if (!string.Equals(oldDataRoot, newDataRoot, StringComparison.OrdinalIgnoreCase))
        {
            DataRootMigration.TryMoveUserData(oldDataRoot, newDataRoot);
        }

        if (!string.Equals(oldDataRoot, newDataRoot, StringComparison.OrdinalIgnoreCase))
        {
            configService = new ConfigService(ensureDataDirectories: true);
        }

        // These folders are created even when the root is unchanged, so a first run on an empty
        // root still gets its folders.
        Directory.CreateDirectory(AppPaths.DataRoot);
        Directory.CreateDirectory(AppPaths.Logs);
        Directory.CreateDirectory(AppPaths.Temp);
        Directory.CreateDirectory(AppPaths.Models);
        AppLogger.Info($"GarriRa data root selected: {AppPaths.DataRoot}");
        return WizardStepResult.Continue;
    }
}
