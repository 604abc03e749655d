/*
 * Runs the first-run dependency bootstrap form as the main form of a WinForms application context,
 * so the message loop started by Application.Run lasts until that form closes, and records whether
 * the bootstrap succeeded.
 */
using SELVILOR.App.Config;
using SELVILOR.App.Services;
using SELVILOR.App.UI;

namespace SELVILOR.App.Core;

/// <summary>Runs dependency download/install without exiting the hidden message loop.</summary>
internal sealed class BootstrapApplicationContext : ApplicationContext
{
    public bool Success { get; private set; }

    public BootstrapApplicationContext(AppConfig config, ConfigService configService)
    {
        var form = new FirstRunBootstrapForm(config);
        form.BootstrapFinished += (_, _) => OnBootstrapFinished(form, config, configService);
        MainForm = form;
        form.StartBootstrap();
    }

    private void OnBootstrapFinished(FirstRunBootstrapForm form, AppConfig config, ConfigService configService)
    {
        // Both the form's own result and a fresh readiness check must pass; otherwise Success
        // stays false and nothing is saved.
        Success = form.Success && DependencyBootstrap.IsReady(config);
        if (Success)
        {
            configService.Save(config);
            AppLogger.Info($"Bootstrap complete — saved config to {configService.ConfigPath}");
        }
    }
}
