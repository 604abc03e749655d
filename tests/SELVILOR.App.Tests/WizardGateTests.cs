/*
 * Checks the start-up gates: the data-root choice, legal acceptance, the wizard's going back past
 * the licence step, and the setup language argument. The constructor swaps the static
 * DataRootSettings.Store for a pointer file in a per-test temp folder, and Dispose restores the
 * saved store and deletes the folder. Unlike TempDataRoot, no data root is configured up front, so
 * each test sets one only when it needs it.
 */
using SELVILOR.App.Config;
using SELVILOR.App.Core;
using SELVILOR.App.Services;

namespace SELVILOR.App.Tests;

/// <summary>The rules of the start's gates: data root, legal acceptance and the setup language.</summary>
[Collection("DataRoot")]
public sealed class WizardGateTests : IDisposable
{
    /// <summary>
    /// Captured at construction so Dispose can put back the store that other tests and the program
    /// use.
    /// </summary>
    private readonly IDataRootStore _savedStore = DataRootSettings.Store;
    private readonly string _temp = Path.Combine(Path.GetTempPath(), "selvilor-gates-" + Guid.NewGuid().ToString("N"));

    public WizardGateTests()
        => DataRootSettings.Store = new DataRootSettings.PointerFileStore(Path.Combine(_temp, "pointer", "data-root.txt"));

    public void Dispose()
    {
        DataRootSettings.Store = _savedStore;
        if (Directory.Exists(_temp))
            Directory.Delete(_temp, recursive: true);
    }

    [Fact]
    public void A_chosen_data_root_passes_the_gate_without_the_picker()
    {
        // With a data root already configured, EnsureSelected returns true and leaves the service
        // reference unchanged, so no picker ran and no new ConfigService replaced it.
        AppPaths.ConfigureDataRoot(Path.Combine(_temp, "chosen"));
        var service = new ConfigService(ensureDataDirectories: false);
        var before = service;

        Assert.True(DataRootSelectionGate.EnsureSelected(ref service, null));
        Assert.Same(before, service);
    }

    [Fact]
    public void Legal_acceptance_is_needed_until_the_current_versions_are_accepted()
    {
        // A missing config and a fresh, never-accepted config both need acceptance.
        Assert.True(LegalDocuments.NeedsAcceptance(null));
        var legal = new LegalAcceptanceConfig();
        Assert.True(LegalDocuments.NeedsAcceptance(legal));

        // Records the current document versions and sets AcceptedAtUtc.
        LegalDocuments.RecordAcceptance(legal);

        Assert.False(LegalDocuments.NeedsAcceptance(legal));
        Assert.NotNull(legal.AcceptedAtUtc);
        // The gate lets an accepted config through without showing the form.
        Assert.True(LegalAcceptanceGate.EnsureAccepted(new AppConfig { Legal = legal }, new ConfigService(Path.Combine(_temp, "config.yaml"))));
    }

    [Theory]
    [InlineData("eula")]
    [InlineData("privacy")]
    [InlineData("third_party")]
    public void A_version_change_of_any_document_asks_again(string changed)
    {
        // After a full acceptance, changing any single stored version away from the current one is
        // enough to ask again.
        var legal = new LegalAcceptanceConfig();
        LegalDocuments.RecordAcceptance(legal);

        switch (changed)
        {
            case "eula": legal.EulaVersion = "2.4"; break;
            case "privacy": legal.PrivacyVersion = "2.4"; break;
            default: legal.ThirdPartyVersion = "1.9"; break;
        }

        Assert.True(LegalDocuments.NeedsAcceptance(legal));
    }

    [Fact]
    public void Going_back_from_the_licence_step_clears_the_saved_acceptance()
    {
        var service = new ConfigService(Path.Combine(_temp, "config.yaml"));
        var config = new AppConfig();
        LegalDocuments.RecordAcceptance(config.Legal);
        config.Legal.MarketingOptOut = true;

        // Clears the acceptance and saves through the service; reloading without creating a file
        // shows what was written.
        LegalAcceptanceGate.ClearAcceptanceForWizardBack(config, service);

        var saved = service.Load(createIfMissing: false);
        Assert.True(LegalDocuments.NeedsAcceptance(saved.Legal));
        // Only the acceptance is cleared; the marketing opt-out survives.
        Assert.True(saved.Legal.MarketingOptOut);
    }

    /// <summary>
    /// The first --lang wins, written either spaced or with "=", matched case-insensitively. "de"
    /// falls back to "hu", while a missing value or no --lang at all gives null.
    /// </summary>
    [Theory]
    [InlineData(new[] { "--lang", "en" }, "en")]
    [InlineData(new[] { "--LANG=EN" }, "en")]
    [InlineData(new[] { "--lang=hu", "--lang", "en" }, "hu")]
    [InlineData(new[] { "--lang", "de" }, "hu")]
    [InlineData(new[] { "--lang" }, null)]
    [InlineData(new[] { "--other", "en" }, null)]
    public void The_setup_language_comes_from_the_first_lang_argument(string[] args, string? expected)
        => Assert.Equal(expected, SetupLanguage.TryParse(args));
}
