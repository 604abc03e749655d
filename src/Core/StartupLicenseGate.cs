using SELVILOR.App.Config;
using SELVILOR.App.Localization;
using SELVILOR.App.Services;
using SELVILOR.App.UI;

namespace SELVILOR.App.Core;

/// <summary>
/// The licence gate: nothing runs past it until the server confirms a licence for this device.
/// While there is none it shows the screen for the reason and checks again after each, so every
/// way in (trial, subscription, key, recovery, move) ends at the same server check.
/// </summary>
internal static class StartupLicenseGate
{
    /// <summary>The screen a failed check leads to.</summary>
    internal enum Screen
    {
        /// <summary>The server gave no answer: Retry checks again, Cancel ends.</summary>
        Retry,
        /// <summary>The device holds no licence: trial, subscribe or bring an existing one.</summary>
        Choice,
        /// <summary>The trial or subscription ran out.</summary>
        Subscribe,
        /// <summary>The licence is bound to another computer.</summary>
        MoveOffer,
        /// <summary>A typed licence key was refused: another key, or exit.</summary>
        KeyPrompt,
        /// <summary>Revoked or otherwise unusable: the app closes.</summary>
        Fatal,
    }

    public static bool EnsureLicensed(AppConfig config, IWin32Window? owner = null)
        => EnsureLicensedStep(config, owner, forceShow: false) == WizardStepResult.Continue;

    /// <summary>
    /// Continue only once the check passes; Abort when the user ends the program. forceShow is
    /// the first-run wizard's step: its choice screen offers Back, which returns Back.
    /// </summary>
    public static WizardStepResult EnsureLicensedStep(AppConfig config, IWin32Window? owner, bool forceShow)
    {
        // A sync without the form is tried once; after that the form is shown, so a server that
        // keeps saying "paid" to sync but "expired" to the check cannot loop without the user.
        var autoActivateTried = false;
        while (true)
        {
            if (CloudLicenseClient.EnsureLicensed(config, out var errorKey))
            {
                AppLogger.Info("Licence check passed.");
                return WizardStepResult.Continue;
            }

            AppLogger.Warn("Licence check failed: " + errorKey);
            var profile = UserLicenseStore.LoadProfile();
            WizardStepResult? done = null;
            switch (NextScreen(errorKey, profile))
            {
                case Screen.Retry:
                    if (!AskRetry(errorKey))
                        done = WizardStepResult.Abort;
                    break;
                case Screen.Choice:
                    done = ShowChoice(config, owner, forceShow, errorKey);
                    break;
                case Screen.Subscribe:
                    if (!ShowSubscribeForm(config, owner, tryAutoActivate: !autoActivateTried))
                        done = WizardStepResult.Abort;
                    autoActivateTried = true;
                    break;
                case Screen.MoveOffer:
                    if (!OfferMoveToThisDevice(config, profile.SupportId, owner))
                        done = WizardStepResult.Abort;
                    break;
                case Screen.KeyPrompt:
                    if (!PromptKey(errorKey, owner))
                        done = WizardStepResult.Abort;
                    break;
                default:
                    ShowFatalError(errorKey ?? "license_denied", profile.SupportId, owner);
                    done = WizardStepResult.Abort;
                    break;
            }

            if (done is { } result)
                return result;
        }
    }

    internal static Screen NextScreen(string? errorKey, LicenseProfile profile) => errorKey switch
    {
        "license_check_failed" or "license_api_missing" or "license_offline_expired" => Screen.Retry,
        _ when string.IsNullOrWhiteSpace(profile.LicenseKey) => Screen.Choice,
        "trial_expired" or "license_expired" => Screen.Subscribe,
        "license_other_machine" => Screen.MoveOffer,
        "license_revoked" => Screen.Fatal,
        _ when !profile.IsEntitlement => Screen.KeyPrompt,
        _ => Screen.Fatal,
    };

    /// <summary>The trial button shows unless the server already said the trial is used or over.</summary>
    internal static bool TrialOffered(string? errorKey) => errorKey is not ("trial_expired" or "trial_already_used");

    /// <summary>
    /// Shown when the licence has lapsed. With tryAutoActivate a subscription paid meanwhile (for
    /// example renewed in the portal) is synced first, without the form. True when a paid
    /// subscription was synced or an existing licence moved here.
    /// </summary>
    public static bool ShowSubscribeForm(AppConfig config, IWin32Window? owner, bool tryAutoActivate)
    {
        if (tryAutoActivate && BillingClient.TrySyncSubscription(config, out _))
            return true;

        using var form = new SubscribePlanForm(config, introLocked: true);
        return form.ShowDialog(owner) == DialogResult.OK;
    }

    /// <summary>
    /// For a licence bound to another computer: Yes opens the move; No (or a move not done) gives
    /// false, and the caller ends the program. A moved licence that had expired leads on to the
    /// subscription form.
    /// </summary>
    public static bool OfferMoveToThisDevice(AppConfig config, string? supportId, IWin32Window? owner)
    {
        var text = Lang.T("license_other_machine") + "\n\n" + Lang.T("move_offer") + SupportIdLine(supportId);
        if (DarkDialog.Show(text, Lang.T("move_title"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return false;

        using var move = new ExistingSubscriptionForm(config);
        if (move.ShowDialog(owner) == DialogResult.OK)
            return true;
        return move.SubscriptionExpired && ShowSubscribeForm(config, owner, tryAutoActivate: false);
    }

    /// <summary>The refusal, that the app closes now, and the support ID to quote.</summary>
    public static void ShowFatalError(string errorKey, string? supportId, IWin32Window? owner)
    {
        // DarkDialog centres itself on the screen and stays on top, so it needs no owner.
        DarkDialog.Show(
            Lang.T(errorKey) + "\n\n" + Lang.T("license_exit_hint") + SupportIdLine(supportId),
            Lang.T("license_prompt_title"),
            MessageBoxButtons.OK,
            MessageBoxIcon.Error);
    }

    private static bool AskRetry(string? errorKey)
    {
        var text = Lang.T(errorKey ?? "license_check_failed") + "\n\n" + Lang.T("license_retry_hint");
        return DarkDialog.Show(text, Lang.T("license_prompt_title"), MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning)
            == DialogResult.Retry;
    }

    /// <summary>Null means check again: a trial was started (or refused), a plan paid or a licence moved.</summary>
    private static WizardStepResult? ShowChoice(AppConfig config, IWin32Window? owner, bool allowBack, string? errorKey)
    {
        var trialOffered = TrialOffered(errorKey) && !EntitlementClient.IsTrialUsedOnDevice(config);
        using var form = new LicenseChoiceForm(config, trialOffered, allowBack);
        var result = form.ShowDialog(owner);
        if (result == DialogResult.Retry)
            return WizardStepResult.Back;
        if (result != DialogResult.OK)
            return WizardStepResult.Abort;

        if (form.Selected == LicenseChoiceForm.Choice.Trial && !EntitlementClient.TryStartTrial(config, out var trialError))
        {
            DarkDialog.Show(Lang.T(trialError ?? "license_check_failed"), Lang.T("license_choice_title"),
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        return null;
    }

    /// <summary>The refusal, then the key card; false when the user exits there.</summary>
    private static bool PromptKey(string? errorKey, IWin32Window? owner)
    {
        DarkDialog.Show(Lang.T(errorKey ?? "license_denied"), Lang.T("license_prompt_title"),
            MessageBoxButtons.OK, MessageBoxIcon.Warning);
        using var prompt = new LicensePromptForm();
        return prompt.ShowDialog(owner) == DialogResult.OK;
    }

    private static string SupportIdLine(string? supportId)
        => string.IsNullOrWhiteSpace(supportId) ? "" : "\n\n" + Lang.T("subscribe_support_id") + " " + supportId!.Trim();
}
