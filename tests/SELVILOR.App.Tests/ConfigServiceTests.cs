/*
 * Checks ConfigService's load and save round trip on a YAML file in a per-test temp folder. Load
 * reads the file, normalises values and migrates legacy keys. It then writes the merged result
 * back, so every known key ends up on disk. A file it cannot parse is copied beside it as a bad-*
 * backup, and defaults are returned. Save followed by a fresh Load must give back changed values,
 * and LoadFromSnapshot must return an independent copy.
 */
using SELVILOR.App.Config;

namespace SELVILOR.App.Tests;

public sealed class ConfigServiceTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so the GUID gives every test its own
    /// folder; Dispose deletes it recursively.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "selvilor-config-" + Guid.NewGuid().ToString("N"));
    private string ConfigPath => Path.Combine(_dir, "config.yaml");

    public ConfigServiceTests() => Directory.CreateDirectory(_dir);

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void A_hand_written_file_loads_normalised_and_is_saved_back_with_every_key()
    {
        // Mixes upper-case values, a scale the loader turns into 0, legacy refine/translation
        // sections, an hours-based update interval and a hand-written hotkey profile, so each
        // normalisation is visible in one load.
        File.WriteAllText(ConfigPath, """
            ui:
              language: en
              overlay:
                presence_mode: AUTO
                scale_percent: 33
            refine:
              backend: cloud
            translation:
              style: Business
            update:
              check_interval_hours: 2
            hotkeys:
              profiles:
                - id: record_dictate
                  keys: [Alt, F9]
            """);

        var config = new ConfigService(ConfigPath).Load();

        Assert.Equal("en", config.Ui.Language);
        Assert.Equal("auto", config.Ui.Overlay.PresenceMode);
        Assert.Equal(0, config.Ui.Overlay.ScalePercent);
        // The only Business in the input is translation.style; it arrives lower-cased as ai.style.
        Assert.Equal("business", config.Ai.Style);
        // Legacy check_interval_hours: 2 becomes 2 × 60 = 120 minutes.
        Assert.Equal(120, config.Update.CheckIntervalMinutes);
        // The hand-written record_dictate profile is not kept. The three default profiles come
        // back instead, each bound to Ctrl+Shift+Space.
        Assert.Equal(new[] { "dictate_hu", "dictate_en", "translate_hu_en" }, config.Hotkeys.Profiles.Select(p => p.Id));
        Assert.All(config.Hotkeys.Profiles, p => Assert.Equal(new[] { "Ctrl", "Shift", "Space" }, p.Keys));

        // The merged text went back to disk: legacy keys are gone and the known keys are all there.
        var saved = File.ReadAllText(ConfigPath);
        Assert.DoesNotContain("translation:", saved);
        Assert.Contains("check_interval_minutes: 120", saved);
        Assert.Contains("style: business", saved);
        // whisper_cli never appeared in the input, so finding it proves the defaults were merged
        // into the written file.
        Assert.Contains("whisper_cli:", saved);

        config.Ui.Language = "hu";
        config.Output.PasteDelayMs = 120;
        // A full DateTimeOffset checks that the accepted-at timestamp survives the YAML round trip
        // exactly.
        config.Legal.AcceptedAtUtc = new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.Zero);
        new ConfigService(ConfigPath).Save(config);
        var reloaded = new ConfigService(ConfigPath).Load();
        Assert.Equal("hu", reloaded.Ui.Language);
        Assert.Equal(120, reloaded.Output.PasteDelayMs);
        Assert.Equal(config.Legal.AcceptedAtUtc, reloaded.Legal.AcceptedAtUtc);
    }

    [Theory]
    [InlineData("ui: [unclosed")]
    [InlineData("   \n")]
    public void An_unreadable_file_is_kept_aside_and_defaults_come_back(string content)
    {
        // Both a syntax error and a whitespace-only file count as unreadable.
        File.WriteAllText(ConfigPath, content);

        var config = new ConfigService(ConfigPath).Load();

        Assert.Equal("hu", config.Ui.Language);
        Assert.True(config.Startup.RunAtWindowsStartup);
        // Assert.Single means one failed load makes exactly one backup, holding the original text
        // unchanged.
        var backup = Assert.Single(Directory.GetFiles(_dir, "config.yaml.bad-*"));
        Assert.Equal(content, File.ReadAllText(backup));
        // The unreadable file itself is left until something saves.
        Assert.Equal(content, File.ReadAllText(ConfigPath));
    }

    [Fact]
    public void A_missing_file_gives_defaults_and_is_written_only_when_asked()
    {
        var service = new ConfigService(ConfigPath);
        // createIfMissing: false returns defaults (three hotkey profiles) without touching disk.
        // The plain Load below is what creates the file.
        Assert.Equal(3, service.Load(createIfMissing: false).Hotkeys.Profiles.Count);
        Assert.False(File.Exists(ConfigPath));
        service.Load();
        Assert.True(File.Exists(ConfigPath));
    }

    [Fact]
    public void The_update_interval_migrates_from_the_legacy_default_once()
    {
        File.WriteAllText(ConfigPath, "update:\n  check_interval_minutes: 15\n");
        // With no interval_migrated_v2 flag, 15 minutes is treated as the legacy default and moved
        // to 5.
        Assert.Equal(5, new ConfigService(ConfigPath).Load().Update.CheckIntervalMinutes);

        File.WriteAllText(ConfigPath, "update:\n  check_interval_minutes: 15\n  interval_migrated_v2: true\n");
        // Once the flag is present, 15 is kept as the user's own value.
        Assert.Equal(15, new ConfigService(ConfigPath).Load().Update.CheckIntervalMinutes);
    }

    [Fact]
    public void A_snapshot_is_a_deep_copy()
    {
        var source = ConfigService.CreateDefaultConfig();
        source.Ai.Style = "friendly";
        var copy = ConfigService.LoadFromSnapshot(source);
        // Changing both a scalar and a list on the copy checks that no nested object is shared
        // with the source.
        copy.Ai.Style = "raw";
        copy.Hotkeys.Profiles.Clear();
        Assert.Equal("friendly", source.Ai.Style);
        Assert.Equal(3, source.Hotkeys.Profiles.Count);
    }
}
