/*
 * Shows the legal acceptance dialog when documents need acceptance or the wizard forces it, and
 * records the outcome in the config's Legal section. On OK it stores the accepted versions and
 * marketing choice, saves the config, keeps local copies of the documents, shows a confirmation
 * and starts a background sync. A separate method undoes a recorded acceptance when the wizard
 * steps back.
 */
using SELVILOR.App.Config;
using SELVILOR.App.Localization;
using SELVILOR.App.Services;
using SELVILOR.App.UI;

namespace SELVILOR.App.Core;

internal static class LegalAcceptanceGate
{
    /// <summary>Shows the version-aware EULA & privacy gate on first run or pending document review.</summary>
    public static bool EnsureAccepted(AppConfig config, ConfigService configService, IWin32Window? owner = null)
    {
        return EnsureAcceptedStep(config, configService, owner, forceShow: false) == WizardStepResult.Continue;
    }

    /// <summary>
    /// Wizard mode: OK accepts, Cancel goes back to the previous step, any other result aborts the wizard.
    /// </summary>
    public static WizardStepResult EnsureAcceptedStep(
        AppConfig config,
        ConfigService configService,
        IWin32Window? owner,
        bool forceShow)
    {
        // Legal may be null in a loaded config; it is created so the reads and writes below have
        // an object to use.
        config.Legal ??= new LegalAcceptanceConfig();

        if (!forceShow && !LegalDocuments.NeedsAcceptance(config.Legal))
        {
            return WizardStepResult.Continue;
        }

        // The dialog opens with the current UI language and the previously saved marketing opt-out
        // as its starting state.
        using var form = new LegalAcceptanceForm(
            config.Ui.Language,
            allowBack: true,
            marketingOptOut: config.Legal.MarketingOptOut);
        var result = form.ShowDialog(owner);
        if (result == DialogResult.Cancel)
        {
            return WizardStepResult.Back;
        }

        if (result != DialogResult.OK)
        {
            return WizardStepResult.Abort;
        }

        LegalDocuments.RecordAcceptance(config.Legal);
        config.Legal.MarketingOptOut = form.MarketingOptOut;
        // The acceptance is saved before the copies, the confirmation and the sync, so it is on
        // disk before those later steps run.
        configService.Save(config);

        var savedCopy = LegalDocuments.SaveAcceptedCopies(config.Legal) != null;
        ShowAcceptanceConfirmation(config.Legal, savedCopy);
        LegalAcceptanceSync.TrySyncInBackground(config);
        return WizardStepResult.Continue;
    }

    private static void ShowAcceptanceConfirmation(LegalAcceptanceConfig legal, bool savedCopy)
    {
        // The time falls back to now when AcceptedAtUtc is null and is shown in local time to the
        // minute.
        var acceptedAt = (legal.AcceptedAtUtc ?? DateTimeOffset.UtcNow).ToLocalTime();
        var message = Lang.T("legal_accept_confirmed", acceptedAt.ToString("yyyy-MM-dd HH:mm"), legal.EulaVersion, legal.PrivacyVersion, legal.ThirdPartyVersion);
        if (savedCopy)
        {
            message += "\n\n" + Lang.T("legal_accept_confirmed_local_copy");
        }

        DarkDialog.Show(
            message,
            Lang.T("legal_accept_confirmed_title"),
            MessageBoxButtons.OK,
            MessageBoxIcon.Information,
            MessageBoxDefaultButton.Button1);
    }

    public static void ClearAcceptanceForWizardBack(AppConfig config, ConfigService configService)
    {
        config.Legal ??= new LegalAcceptanceConfig();
        // Only the versions and the timestamp are blanked; MarketingOptOut keeps its value.
        config.Legal.EulaVersion = "";
        config.Legal.PrivacyVersion = "";
        config.Legal.ThirdPartyVersion = "";
        config.Legal.AcceptedAtUtc = null;
        configService.Save(config);
    }
}
