/*
 * Drives first-run setup as a state machine over Step, showing each page as a modal dialog owned
 * by one hidden host form. A page's Continue advances, Back returns one step, and any other result
 * ends the wizard with false. The config is reloaded after steps that save it, and the caller gets
 * the final ConfigService through the ref parameter.
 */
using SELVILOR.App.Config;
using SELVILOR.App.Services;
using SELVILOR.App.Localization;
using SELVILOR.App.UI;

namespace SELVILOR.App.Core;

internal static class FirstRunWizard
{
    /// <summary>
    /// These are the steps in the order the wizard visits them; Back always moves one value
    /// earlier.
    /// </summary>
    private enum Step
    {
        Language,
        DataFolder,
        LocalAi,
        Legal,
        License,
        Bootstrap,
    }

    public static bool NeedsRun(AppConfig config)
    {
        // The wizard stays due until FirstRunCompleted is set at the end of a successful Run.
        return !config.Ui.FirstRunCompleted;
    }

    public static bool Run(AppConfig config, ref ConfigService configService)
    {
        using var host = new HiddenHostForm();
        var step = Step.Language;
        // This is the default if no language is ever picked; TryPickLanguage assigns it on every
        // path.
        var chosenLanguage = "hu";

        while (true)
        {
            switch (step)
            {
                case Step.Language:
                    if (!TryPickLanguage(host, out chosenLanguage))
                    {
                        return false;
                    }

                    Lang.Set(chosenLanguage);
                    config.Ui.Language = chosenLanguage;
                    step = Step.DataFolder;
                    break;
                case Step.DataFolder:
                    // forceShow makes the picker appear even when a data root is already
                    // configured.
                    var dataRootStep = DataRootSelectionGate.EnsureSelectedStep(ref configService, host, forceShow: true);
                    if (dataRootStep == WizardStepResult.Back)
                    {
                        // With a command-line language, TryPickLanguage would skip the picker and
                        // come straight back here, so going Back ends the wizard instead of
                        // looping.
                        if (SetupLanguage.TryParse(Environment.GetCommandLineArgs()) != null)
                        {
                            return false;
                        }

                        step = Step.Language;
                        break;
                    }

                    if (dataRootStep != WizardStepResult.Continue)
                    {
                        return false;
                    }

                    // The config is reloaded from the newly selected root, which may already hold
                    // a config file, so the chosen language is written back over whatever it
                    // contains before saving.
                    configService = new ConfigService(ensureDataDirectories: true);
                    config = configService.Load(createIfMissing: true);
                    config.Ui.Language = chosenLanguage;
                    configService.Save(config);
                    step = Step.LocalAi;
                    break;
                case Step.LocalAi:
                    var aiStep = TryPickLocalAiStep(config, configService, host);
                    if (aiStep == WizardStepResult.Back)
                    {
                        step = Step.DataFolder;
                        break;
                    }

                    if (aiStep != WizardStepResult.Continue)
                    {
                        return false;
                    }

                    // TryPickLocalAiStep already saved the AI choice, so reloading picks up that
                    // saved state.
                    config = configService.Load(createIfMissing: true);
                    step = Step.Legal;
                    break;
                case Step.Legal:
                    var legalStep = LegalAcceptanceGate.EnsureAcceptedStep(config, configService, host, forceShow: true);
                    if (legalStep == WizardStepResult.Back)
                    {
                        step = Step.LocalAi;
                        break;
                    }

                    if (legalStep != WizardStepResult.Continue)
                    {
                        return false;
                    }

                    step = Step.License;
                    break;
                case Step.License:
                    var licenseStep = StartupLicenseGate.EnsureLicensedStep(config, host, forceShow: true);
                    if (licenseStep == WizardStepResult.Back)
                    {
                        // Going back from the license page blanks the recorded legal acceptance,
                        // so the documents must be accepted again before moving forward.
                        LegalAcceptanceGate.ClearAcceptanceForWizardBack(config, configService);
                        step = Step.Legal;
                        break;
                    }

                    if (licenseStep != WizardStepResult.Continue)
                    {
                        return false;
                    }

                    configService.Save(config);
                    step = Step.Bootstrap;
                    break;
                case Step.Bootstrap:
                    if (DependencyBootstrap.NeedsBootstrap(config))
                    {
                        // Application.Run blocks in a nested message loop until the bootstrap form
                        // closes. The context saves the config itself on success, so the config is
                        // reloaded and its language reapplied.
                        var bootstrap = new BootstrapApplicationContext(config, configService);
                        Application.Run(bootstrap);
                        if (!bootstrap.Success)
                        {
                            return false;
                        }

                        config = configService.Load(createIfMissing: true);
                        Lang.Set(config.Ui.Language);
                    }

                    // Completion is marked last, so an abort at any earlier step leaves the flag
                    // false and NeedsRun still reports true.
                    config.Ui.FirstRunCompleted = true;
                    configService.Save(config);
                    AppLogger.Info("First-run wizard completed");
                    return true;
                default:
                    return false;
            }
        }
    }

    private static bool TryPickLanguage(IWin32Window owner, out string chosenLanguage)
    {
        chosenLanguage = "hu";
        var cliLanguage = SetupLanguage.TryParse(Environment.GetCommandLineArgs());
        if (cliLanguage != null)
        {
            // The command-line value is used as given, without Lang.Normalize.
            chosenLanguage = cliLanguage;
            return true;
        }

        using var form = new LanguagePickerForm();
        // Closing the picker without OK, or with an empty selection, ends the wizard.
        if (form.ShowDialog(owner) != DialogResult.OK || string.IsNullOrWhiteSpace(form.SelectedLanguage))
        {
            return false;
        }

        chosenLanguage = Lang.Normalize(form.SelectedLanguage);
        return true;
    }

    private static WizardStepResult TryPickLocalAiStep(AppConfig config, ConfigService configService, IWin32Window owner)
    {
        using var form = new LocalAiChoiceForm(allowBack: true);
        var result = form.ShowDialog(owner);
        if (result == DialogResult.Cancel)
        {
            return WizardStepResult.Back;
        }

        if (result != DialogResult.OK)
        {
            return WizardStepResult.Abort;
        }

        config.Ai.LocalLlmOptIn = form.LocalLlmOptIn;
        // Opting out forces the cloud backend; opting in leaves the existing Backend value
        // unchanged.
        if (!form.LocalLlmOptIn)
        {
            config.Ai.Backend = "cloud";
        }

        configService.Save(config);
        AppLogger.Info($"First-run local AI choice: opt_in={form.LocalLlmOptIn}");
        return WizardStepResult.Continue;
    }
}
