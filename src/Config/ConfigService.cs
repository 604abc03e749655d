/*
 * Loads and saves the application's settings as a YAML file in the data directory, translating
 * between nested DTO classes that mirror the file's underscored keys and the AppConfig model. Load
 * reads the file with retries, passes the text to MergeYaml, and rewrites the file when the merged
 * text differs; an unreadable file is copied aside and defaults are returned instead. Save
 * serializes through MapToDto and WriteAtomic, which writes a fresh temp file and swaps it into
 * place. Load and Save hold one static lock, so all instances in the process share it even when
 * their paths differ. Mapping fills gaps with defaults and runs one-way migrations for older keys.
 */
using System.Text;
using SELVILOR.App.Services;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace SELVILOR.App.Config;

public sealed partial class ConfigService
{
    /// <summary>
    /// Total attempts WithIoRetry makes, counting the first; the failure on the fifth attempt is
    /// rethrown without waiting.
    /// </summary>
    private const int IoRetryCount = 5;
    /// <summary>
    /// Interval value that ApplyIntervalMigrationV2 treats as the old default and rewrites once.
    /// </summary>
    private const int LegacyDefaultIntervalMinutes = 15;
    /// <summary>
    /// Replaces LegacyDefaultIntervalMinutes during that one-time migration; it is not the fallback
    /// for a missing interval, which comes from a new UpdateConfig.
    /// </summary>
    private const int CurrentDefaultIntervalMinutes = 5;

    /// <summary>
    /// Fixed at construction; reads, writes, backups and temp file names are all derived from it,
    /// and temp files are created in its directory.
    /// </summary>
    public string ConfigPath { get; }

    /// <summary>
    /// OmitNull drops properties whose value is null, which keeps optional groups such as tray
    /// education, trial engagement, result panel bounds and privacy restore out of the file when
    /// empty; non-nullable values such as false or 0 are still written.
    /// </summary>
    private static readonly ISerializer Serializer = new SerializerBuilder()
        .WithNamingConvention(UnderscoredNamingConvention.Instance)
        .ConfigureDefaultValuesHandling(DefaultValuesHandling.OmitNull)
        .WithTypeConverter(new DateTimeOffsetYamlConverter())
        .Build();

    /// <summary>
    /// Unknown keys are ignored rather than failing the parse. Absent keys leave a DTO property at
    /// its initializer, which for non-nullable members means false or 0.
    /// </summary>
    private static readonly IDeserializer Deserializer = new DeserializerBuilder()
        .WithNamingConvention(UnderscoredNamingConvention.Instance)
        .IgnoreUnmatchedProperties()
        .WithTypeConverter(new DateTimeOffsetYamlConverter())
        .Build();

    /// <summary>
    /// Static, so it serializes Load and Save across every instance in this process; it has no
    /// effect on other processes touching the same file.
    /// </summary>
    private static readonly object FileLock = new();

    /// <summary>
    /// Builds the path from AppPaths.DataRoot. With ensureDataDirectories the directory is created
    /// and, when no config exists yet, seeded from the bundled template; passing false leaves the
    /// file system untouched until Load or Save.
    /// </summary>
    public ConfigService(bool ensureDataDirectories = true)
    {
        ConfigPath = Path.Combine(AppPaths.DataRoot, "config.yaml");
        if (ensureDataDirectories)
        {
            Directory.CreateDirectory(AppPaths.DataRoot);
            // Runs after the directory exists, since File.Copy cannot create a missing target
            // directory.
            EnsureConfigFromInstallTemplate();
        }
    }

    /// <summary>
    /// Accepts any path and skips directory creation and template seeding; SaveCore still creates
    /// the parent directory on the first write.
    /// </summary>
    internal ConfigService(string configPath)
    {
        ConfigPath = configPath;
    }

    /// <summary>
    /// Copies the bundled config only when no user config exists, so an existing file is never
    /// overwritten; if neither file exists nothing happens and Load later falls back to defaults.
    /// </summary>
    private static void EnsureConfigFromInstallTemplate()
    {
        // Built from DataRoot directly because the method is static; it equals ConfigPath only for
        // instances made by the public constructor.
        var target = Path.Combine(AppPaths.DataRoot, "config.yaml");
        if (File.Exists(target)) return;
        if (File.Exists(AppPaths.BundledConfigPath))
            File.Copy(AppPaths.BundledConfigPath, target);
    }

    /// <summary>
    /// Missing file: defaults, written to disk when createIfMissing. Read failure after retries:
    /// defaults, nothing written. Empty or unparsable text: the file is copied aside and defaults
    /// are returned, while the original stays in place until something saves over it. Otherwise the
    /// merged config is returned and the file is rewritten if the merge changed its text. Read,
    /// parse and re-save failures are logged, not thrown; a failure while writing defaults for a
    /// missing file is not caught.
    /// </summary>
    public AppConfig Load(bool createIfMissing = true)
    {
        lock (FileLock)
        {
            if (!File.Exists(ConfigPath))
            {
                var defaults = CreateDefaultConfig();
                // With createIfMissing false the defaults are only returned, so a caller can read
                // settings without creating a file.
                if (createIfMissing) SaveCore(defaults);
                return defaults;
            }

            string yaml;
            try
            {
                // Retried only for the transient errors IsTransientIoError accepts, such as
                // sharing or lock violations while another handle holds the file.
                yaml = WithIoRetry(() => File.ReadAllText(ConfigPath));
            }
            catch (Exception ex)
            {
                AppLogger.Error("Config load failed (read): " + ex.Message);
                // The file is neither backed up nor overwritten here, so a file that was only
                // temporarily unreadable keeps its contents.
                return CreateDefaultConfig();
            }

            AppConfig config;
            string mergedYaml;
            try
            {
                // Whitespace-only text is sent down the parse-failure path, so it is backed up and
                // handled like a corrupt file.
                if (string.IsNullOrWhiteSpace(yaml))
                    throw new InvalidDataException("config file is empty");
                (config, mergedYaml) = MergeYaml(yaml);
            }
            catch (Exception ex)
            {
                AppLogger.Error("Config load failed (parse): " + ex.Message);
                // The copy is taken before defaults are returned, because a later Save replaces
                // the original file.
                BackupUnreadableConfig();
                return CreateDefaultConfig();
            }

            // Ordinal comparison means any textual difference, even whitespace or key order,
            // triggers a rewrite; identical text skips the write entirely.
            if (!string.Equals(mergedYaml, yaml, StringComparison.Ordinal))
            {
                // A failed re-save is only logged; the caller still gets the merged config and the
                // file keeps its old text.
                try { WriteAtomic(mergedYaml); }
                catch (Exception ex) { AppLogger.Error("Config merge re-save failed: " + ex.Message); }
            }

            return config;
        }
    }

    /// <summary>
    /// Copies rather than moves the bad file, to a name stamped with local time down to the second,
    /// so a second failure in the same second overwrites that backup. Errors are logged as warnings
    /// so they never interrupt the fallback to defaults in Load.
    /// </summary>
    private void BackupUnreadableConfig()
    {
        try
        {
            // Suffix is .bad- followed by year, month and day, a dash, then hours, minutes and
            // seconds in 24-hour form.
            var backup = $"{ConfigPath}.bad-{DateTime.Now:yyyyMMdd-HHmmss}";
            WithIoRetry(() => File.Copy(ConfigPath, backup, overwrite: true));
            AppLogger.Warn("Config: unreadable file kept as " + Path.GetFileName(backup));
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Config: backup of unreadable file failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Takes the shared lock so a save cannot interleave with a Load that is reading or re-saving.
    /// Unlike Load, exceptions from mapping or writing are not caught and reach the caller.
    /// </summary>
    public void Save(AppConfig config)
    {
        lock (FileLock)
        {
            SaveCore(config);
        }
    }

    /// <summary>
    /// Expects the caller to hold FileLock. The parent directory is created every time so saving
    /// also works for paths given to the internal constructor.
    /// </summary>
    private void SaveCore(AppConfig config)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
        // Only what MapToDto sets is written, so keys it leaves null, such as the old refine and
        // translation sections, check_interval_hours, remind_last_text_repaste and
        // resolved_backend, disappear from the file after the first save.
        var dto = MapToDto(config);
        var yaml = Serializer.Serialize(dto);
        WriteAtomic(yaml);
    }

    /// <summary>
    /// Writes YAML via a unique temp file + File.Replace.
    /// Every attempt uses a fresh temp file, so a leftover temp file
    /// cannot block saving.
    /// </summary>
    private void WriteAtomic(string content)
    {
        // The temp file sits beside the target so the final replace or move stays on the same
        // volume, which File.Replace requires.
        var dir = Path.GetDirectoryName(ConfigPath)!;
        // The GUID in N format (32 hex digits, no dashes) makes each call's temp name unique,
        // which the CreateNew mode below depends on.
        var tmp = Path.Combine(dir, $"{Path.GetFileName(ConfigPath)}.tmp-{Guid.NewGuid():N}");
        try
        {
            // CreateNew throws if the name already exists, and FileShare.None keeps other handles
            // off the file while it is written. Writing the temp file is not retried.
            using (var stream = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
            {
                writer.Write(content);
                writer.Flush();
                // Flushes the writer into the stream and then the OS buffers to disk, so the temp
                // file is complete before it replaces the config; leaving the using blocks closes
                // the handle, which Replace and Move need before the swap.
                stream.Flush(flushToDisk: true);
            }

            // Only the swap is retried; a transient failure leaves tmp in place, so the next
            // attempt reuses the same temp file.
            WithIoRetry(() =>
            {
                // Fall back to a plain move when no config file exists yet
                // or Replace is not supported.
                if (File.Exists(ConfigPath))
                {
                    try
                    {
                        // No backup file is requested, and metadata errors are ignored so a
                        // failure to carry over attributes or ACLs does not abort the swap.
                        File.Replace(tmp, ConfigPath, null, ignoreMetadataErrors: true);
                    }
                    catch (PlatformNotSupportedException)
                    {
                        // Used where Replace is unsupported; overwrite lets the move replace the
                        // existing config.
                        File.Move(tmp, ConfigPath, overwrite: true);
                    }
                }
                else
                {
                    // Reached on the first save or after the config was deleted; overwrite also
                    // covers a target created in the meantime.
                    File.Move(tmp, ConfigPath, overwrite: true);
                }
            });
        }
        finally
        {
            // After a successful swap tmp no longer exists and this does nothing; after a failure
            // it removes the leftover. Delete errors are swallowed so they cannot hide the
            // exception from the write.
            try { if (File.Exists(tmp)) File.Delete(tmp); }
            catch { /* best effort cleanup */ }
        }
    }

    /// <summary>
    /// Retries transient I/O failures (sharing violations, locked files)
    /// with a short backoff.
    /// </summary>
    private static void WithIoRetry(Action action)
    {
        // Adapts an Action to the generic overload; the returned true is discarded.
        WithIoRetry<bool>(() =>
        {
            action();
            return true;
        });
    }

    /// <summary>
    /// The loop has no bound of its own: it ends by returning a value or by the exception filter
    /// declining, which happens for a non-transient error or on attempt 5. Waits grow linearly, 50,
    /// 100, 150 and 200 ms, so at most 500 ms pass before the final attempt.
    /// </summary>
    private static T WithIoRetry<T>(Func<T> action)
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                return action();
            }
            catch (Exception ex) when (attempt < IoRetryCount && IsTransientIoError(ex))
            {
                // Blocks the calling thread; when reached from Load or Save it does so while
                // holding FileLock, so other callers wait as well.
                Thread.Sleep(50 * attempt);
            }
        }
    }

    /// <summary>
    /// Missing file or directory is rejected first because both derive from IOException and would
    /// otherwise reach the error-code check; any UnauthorizedAccessException counts as transient,
    /// and all other exception types are rejected.
    /// </summary>
    internal static bool IsTransientIoError(Exception ex)
    {
        if (ex is FileNotFoundException or DirectoryNotFoundException) return false;
        if (ex is not IOException and not UnauthorizedAccessException) return false;
        if (ex is UnauthorizedAccessException) return true;
        // The low 16 bits of HResult carry the Win32 error code for IOExceptions raised by Win32
        // failures; for example 0x80070020 masks to 0x20, which is 32.
        var hr = ((IOException)ex).HResult & 0xFFFF;
        return hr is 32 /* sharing violation */ or 33 /* lock violation */
            || hr is 1175 or 1176 /* replace failures */;
    }

    /// <summary>
    /// In-memory defaults with start-with-Windows on and the default hotkey profiles; every other
    /// value comes from the model classes' own initializers. A loaded file lacking its startup
    /// section maps to false instead, so the two paths differ.
    /// </summary>
    public static AppConfig CreateDefaultConfig()
    {
        return new AppConfig
        {
            Startup = new StartupConfig { RunAtWindowsStartup = true },
            Hotkeys = new HotkeysConfig { Profiles = ProfileHotkeyBinding.CreateDefaults() },
        };
    }

    /// <summary>
    /// A null section yields the listed fallbacks, such as 80 thread percent and flash attention
    /// on. When the section exists its non-nullable fields are used as read, so a missing
    /// thread_percent key arrives as 0, not 80.
    /// </summary>
    private static AsrPerformanceConfig MapPerf(AsrPerfDto? dto)
    {
        var perf = new AsrPerformanceConfig
        {
            SpeedProfile = string.IsNullOrWhiteSpace(dto?.SpeedProfile)
                ? "cloud_light"
                : WhisperProfileDefaults.NormalizeSelection(dto.SpeedProfile),
            Threads = dto?.Threads ?? 0,
            ThreadPercent = dto?.ThreadPercent ?? 80,
            Processors = dto?.Processors ?? 0,
            BeamSize = dto?.BeamSize ?? 0,
            BestOf = dto?.BestOf ?? 0,
            FlashAttention = dto?.FlashAttention ?? true,
            NoFallback = dto?.NoFallback ?? false,
            HighProcessPriority = dto?.HighProcessPriority ?? true,
        };
        // Called on the fully mapped object, so it sees the normalized speed profile together with
        // the values read from the file.
        WhisperProfileDefaults.ApplyDecodeDefaults(perf);
        return perf;
    }

    /// <summary>
    /// An absent snapshot stays null, which MapToDto turns back into an omitted key; a blank speed
    /// profile falls back to cloud_light as in MapPerf.
    /// </summary>
    private static PrivacyRestoreSnapshot? MapPrivacyRestore(PrivacyRestoreDto? dto)
    {
        if (dto is null) return null;
        return new PrivacyRestoreSnapshot
        {
            SpeedProfile = string.IsNullOrWhiteSpace(dto.SpeedProfile)
                ? "cloud_light"
                : WhisperProfileDefaults.NormalizeSelection(dto.SpeedProfile),
            AiBackend = AiBackendMode.Normalize(dto.AiBackend),
            AiStyle = ConfigNormalizer.NormalizeAiStyle(dto.AiStyle),
            RefineEnabled = dto.RefineEnabled ?? false,
            TranslateEnabled = dto.TranslateEnabled ?? false,
        };
    }

    /// <summary>
    /// Builds the model section by section with null-conditional access, so any missing section
    /// falls back to defaults. Fallbacks are inline literals or a freshly constructed model's
    /// initializer, as for ModelHost and BaseUrl, and several values pass through normalizers in
    /// other classes.
    /// </summary>
    private static AppConfig MapFromDto(ConfigDto dto)
    {
        // Counters such as tip sessions and the referral qualified count are clamped to 0 or more.
        // ShowResultPanelAfterDictation falls back to the older remind_last_text_repaste key and
        // then to true. Device id "default" and sample rate 16000 apply only when the whole audio
        // section is absent, since SampleRate is non-nullable in the DTO.
        var config = new AppConfig
        {
            Version = dto.Version,
            Legal = new LegalAcceptanceConfig
            {
                EulaVersion = dto.Legal?.EulaVersion,
                PrivacyVersion = dto.Legal?.PrivacyVersion,
                ThirdPartyVersion = dto.Legal?.ThirdPartyVersion,
                AcceptedAtUtc = dto.Legal?.AcceptedAtUtc,
                MarketingOptOut = dto.Legal?.MarketingOptOut ?? false,
            },
            Ui = new UiConfig
            {
                Language = dto.Ui?.Language ?? "hu",
                OnboardingCompleted = dto.Ui?.OnboardingCompleted ?? false,
                FirstRunCompleted = dto.Ui?.FirstRunCompleted ?? false,
                AiAccuracyNoticeDismissed = dto.Ui?.AiAccuracyNoticeDismissed ?? false,
                OverlayToolbarTipSessions = Math.Max(0, dto.Ui?.OverlayToolbarTipSessions ?? 0),
                Overlay = MapOverlay(dto.Ui),
                ResultPanelBounds = MapResultPanelBounds(dto.Ui?.ResultPanelBounds),
                TrayEducation = MapTrayEducation(dto.Ui?.TrayEducation),
                TrialEngagement = MapTrialEngagement(dto.Ui?.TrialEngagement),
            },
            Startup = new StartupConfig { RunAtWindowsStartup = dto.Startup?.RunAtWindowsStartup ?? false },
            Audio = new AudioConfig { DeviceId = dto.Audio?.DeviceId ?? "default", SampleRate = dto.Audio?.SampleRate ?? 16000 },
            Engine = new EngineConfig
            {
                Hardware = MapHardware(dto.Engine?.Hardware),
                Asr = new AsrEngineConfig
                {
                    Backend = AsrBackendResolver.NormalizeBackendChoice(
                        dto.Engine?.Asr?.Backend, dto.Engine?.Asr?.ResolvedBackend),
                    Model = ConfigNormalizer.NormalizeAsrModel(dto.Engine?.Asr?.Model),
                    ModelsDir = dto.Engine?.Asr?.ModelsDir ?? "./models",
                    WhisperCli = dto.Engine?.Asr?.WhisperCli ?? "./engines/whisper/whisper-cli.exe",
                    Performance = MapPerf(dto.Engine?.Asr?.Performance),
                },
                ModelHost = string.IsNullOrWhiteSpace(dto.Engine?.ModelHost) ? new EngineConfig().ModelHost : dto.Engine!.ModelHost,
            },
            Output = new OutputConfig
            {
                PasteDelayMs = dto.Output?.PasteDelayMs ?? 50,
                RefineEnabled = dto.Output?.RefineEnabled ?? false,
                ShowResultPanelAfterDictation = dto.Output?.ShowResultPanelAfterDictation
                    ?? dto.Output?.RemindLastTextRepaste ?? true,
                AutoPasteAfterDictation = dto.Output?.AutoPasteAfterDictation ?? true,
                KeepLastRecording = dto.Output?.KeepLastRecording ?? true,
                LastDictationMode = DictationProfile.Normalize(dto.Output?.LastDictationMode),
                GeminateCorrectionEnabled = dto.Output?.GeminateCorrectionEnabled ?? true,
                ActiveContextPresetId = ContextPresetId.Normalize(dto.Output?.ActiveContextPresetId),
                ContextPresetModified = dto.Output?.ContextPresetModified ?? false,
                PrivacyRestore = MapPrivacyRestore(dto.Output?.PrivacyRestore),
            },
            Api = new ApiConfig { BaseUrl = dto.Api?.BaseUrl ?? new ApiConfig().BaseUrl },
            Ai = MapAiFromDto(dto),
            Hotkeys = new HotkeysConfig { Profiles = MapProfiles(dto.Hotkeys?.Profiles) },
            Update = MapUpdateFromDto(dto.Update),
            Referral = new ReferralUiConfig
            {
                LinkCopied = dto.Referral?.LinkCopied ?? false,
                LastSeenQualified = Math.Max(0, dto.Referral?.LastSeenQualified ?? 0),
                RewardCelebrated = dto.Referral?.RewardCelebrated ?? false,
            },
            Review = new ReviewUiConfig
            {
                Submitted = dto.Review?.Submitted ?? false,
                RewardCelebrated = dto.Review?.RewardCelebrated ?? false,
            },
        };

        // A file that only recorded welcome_shown or onboarding_completed counts as past first
        // run. Example: welcome_shown true with first_run_completed false gives FirstRunCompleted
        // true, which the next save writes out.
        if (!config.Ui.FirstRunCompleted && ((dto.Ui?.WelcomeShown ?? false) || config.Ui.OnboardingCompleted))
            config.Ui.FirstRunCompleted = true;

        return config;
    }

    /// <summary>
    /// A missing scale passes 0 to OverlayScale.Normalize, which decides the resulting value;
    /// position defaults to 0,0 with custom positioning off.
    /// </summary>
    private static OverlayPositionConfig MapOverlay(UiDto? ui)
    {
        return new OverlayPositionConfig
        {
            UseCustomPosition = ui?.Overlay?.UseCustomPosition ?? false,
            Left = ui?.Overlay?.Left ?? 0,
            Top = ui?.Overlay?.Top ?? 0,
            PresenceMode = ResolveOverlayPresenceMode(ui),
            ShowInTaskbar = ui?.Overlay?.ShowInTaskbar ?? true,
            TaskbarCollapsed = ui?.Overlay?.TaskbarCollapsed ?? false,
            ScalePercent = OverlayScale.Normalize(ui?.Overlay?.ScalePercent ?? 0),
        };
    }

    /// <summary>
    /// A stored mode wins after normalization. Without one, any sign of earlier use (first run,
    /// onboarding, welcome or at least one tip session) picks auto, and a file with none, or no ui
    /// section, picks fixed. Example: no presence_mode and overlay_toolbar_tip_sessions 2 gives
    /// auto.
    /// </summary>
    private static string ResolveOverlayPresenceMode(UiDto? ui)
    {
        if (!string.IsNullOrWhiteSpace(ui?.Overlay?.PresenceMode))
            return OverlayPresenceMode.Normalize(ui.Overlay.PresenceMode);

        return ui?.FirstRunCompleted == true || ui?.OnboardingCompleted == true || ui?.WelcomeShown == true
            || (ui?.OverlayToolbarTipSessions ?? 0) > 0
            ? "auto"
            : "fixed";
    }

    /// <summary>
    /// HasValue requires width and height both above 0; otherwise the bounds count as unset and
    /// MapToDto omits them. Example: width 800 with height 0 gives HasValue false while Width keeps
    /// 800 in memory; negative sizes are clamped to 0.
    /// </summary>
    private static ResultPanelBoundsConfig MapResultPanelBounds(ResultPanelBoundsDto? dto)
    {
        var width = dto?.Width ?? 0;
        var height = dto?.Height ?? 0;
        var hasSize = width > 0 && height > 0;
        return new ResultPanelBoundsConfig
        {
            HasValue = hasSize,
            Left = dto?.Left ?? 0,
            Top = dto?.Top ?? 0,
            Width = Math.Max(0, width),
            Height = Math.Max(0, height),
        };
    }

    /// <summary>
    /// A missing section gives a default-constructed state. The per-date count is clamped to 0 or
    /// more, and an unparsable timestamp becomes null without an error.
    /// </summary>
    private static TrayEducationConfig MapTrayEducation(TrayEducationDto? dto)
    {
        if (dto is null) return new TrayEducationConfig();
        return new TrayEducationConfig
        {
            Disabled = dto.Disabled,
            Queue = dto.Queue,
            KnownIds = dto.KnownIds,
            ShownOnLocalDate = dto.ShownOnLocalDate,
            ShownOnDateCount = Math.Max(0, dto.ShownOnDateCount),
            LastShownAtUtc = ParseIsoTimestamp(dto.LastShownAtUtc),
        };
    }

    /// <summary>
    /// A state without progress maps to null so OmitNull keeps the section out of the file; loading
    /// that back yields a default-constructed state.
    /// </summary>
    private static TrayEducationDto? MapTrayEducationDto(TrayEducationConfig state)
    {
        if (!state.HasProgress) return null;
        return new TrayEducationDto
        {
            Disabled = state.Disabled,
            Queue = state.Queue,
            KnownIds = state.KnownIds,
            ShownOnLocalDate = state.ShownOnLocalDate,
            ShownOnDateCount = state.ShownOnDateCount,
            LastShownAtUtc = FormatIsoTimestamp(state.LastShownAtUtc),
        };
    }

    /// <summary>
    /// A missing section gives a default state; negative accumulated seconds become 0, while
    /// checkpoint and reason pass through unchanged.
    /// </summary>
    private static TrialEngagementConfig MapTrialEngagement(TrialEngagementDto? dto)
    {
        if (dto is null) return new TrialEngagementConfig();
        return new TrialEngagementConfig
        {
            AccumulatedSeconds = Math.Max(0, dto.AccumulatedSeconds),
            HighestCheckpointShown = dto.HighestCheckpointShown,
            ExtendReason = dto.ExtendReason,
            LastShownAtUtc = ParseIsoTimestamp(dto.LastShownAtUtc),
        };
    }

    /// <summary>
    /// Same omission rule as MapTrayEducationDto: no progress means no section in the file.
    /// </summary>
    private static TrialEngagementDto? MapTrialEngagementDto(TrialEngagementConfig state)
    {
        if (!state.HasProgress) return null;
        return new TrialEngagementDto
        {
            AccumulatedSeconds = state.AccumulatedSeconds,
            HighestCheckpointShown = state.HighestCheckpointShown,
            ExtendReason = state.ExtendReason,
            LastShownAtUtc = FormatIsoTimestamp(state.LastShownAtUtc),
        };
    }

    /// <summary>
    /// Parses the trimmed text under the invariant culture, keeping any stated offset, and converts
    /// the result to UTC. Blank or unparsable input returns null instead of throwing.
    /// </summary>
    private static DateTimeOffset? ParseIsoTimestamp(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        return DateTimeOffset.TryParse(
                raw.Trim(),
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind,
                out var parsed)
            ? parsed.ToUniversalTime()
            : null;
    }

    /// <summary>
    /// Writes the round-trip format in UTC, so values carry a +00:00 offset and ParseIsoTimestamp
    /// reads them back to the same instant.
    /// </summary>
    private static string? FormatIsoTimestamp(DateTimeOffset? value)
    {
        if (value is null) return null;
        return value.Value.ToUniversalTime()
            .ToString("o", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Resolves check interval from config DTO. Accepts both check_interval_minutes (new)
    /// and check_interval_hours (legacy). Returns minutes.
    /// </summary>
    private static int ResolveUpdateIntervalMinutes(UpdateDto? dto)
    {
        // A positive minutes value takes precedence; 0 or a negative value falls through to the
        // hours key.
        if (dto?.CheckIntervalMinutes is { } minutes && minutes > 0)
            return minutes;
        // Hours are converted to minutes, for example 2 hours gives 120.
        if (dto?.CheckIntervalHours is { } hours && hours > 0)
            return hours * 60;
        // With neither key usable, the model's own default from a new UpdateConfig is used.
        return new UpdateConfig().CheckIntervalMinutes;
    }

    /// <summary>
    /// Maps the section and then runs the interval migration, so the returned object always has
    /// IntervalMigratedV2 set to true.
    /// </summary>
    private static UpdateConfig MapUpdateFromDto(UpdateDto? dto)
    {
        // A blank feed URL uses the model default; auto-check defaults to on.
        var update = new UpdateConfig
        {
            FeedUrl = string.IsNullOrWhiteSpace(dto?.FeedUrl) ? new UpdateConfig().FeedUrl : dto.FeedUrl,
            AutoCheck = dto?.AutoCheck ?? true,
            CheckIntervalMinutes = ResolveUpdateIntervalMinutes(dto),
            IntervalMigratedV2 = dto?.IntervalMigratedV2 ?? false,
        };

        ApplyIntervalMigrationV2(update);
        return update;
    }

    /// <summary>
    /// One-time rewrite: an unmigrated value of exactly 15 minutes becomes 5, and any other value
    /// is kept. The flag, persisted by MapToDto, stops a later deliberate choice of 15 from being
    /// changed again. An hours-based setting of 1 arrives here as 60 and is left alone.
    /// </summary>
    private static void ApplyIntervalMigrationV2(UpdateConfig update)
    {
        if (update.IntervalMigratedV2) return;

        if (update.CheckIntervalMinutes == LegacyDefaultIntervalMinutes)
            update.CheckIntervalMinutes = CurrentDefaultIntervalMinutes;

        update.IntervalMigratedV2 = true;
    }

    /// <summary>
    /// Tier and runtime profile strings are normalized; DedicatedGpuPresent and LastProbeUtc stay
    /// null when unknown instead of taking a default.
    /// </summary>
    private static HardwareConfig MapHardware(HardwareDto? dto)
    {
        var hw = new HardwareConfig
        {
            DetectedTier = HardwareGpuTier.Normalize(dto?.DetectedTier),
            WhisperGpuProbeOk = dto?.WhisperGpuProbeOk ?? false,
            LocalAiBenchTier = HardwareGpuTier.NormalizeLocalAiBench(dto?.LocalAiBenchTier),
            DedicatedGpuPresent = dto?.DedicatedGpuPresent,
            LastProbeUtc = dto?.LastProbeUtc,
            VulkanComputeAvailable = dto?.VulkanComputeAvailable ?? false,
            UserOverrodeSuggestions = dto?.UserOverrodeSuggestions ?? false,
            SuggestionsAppliedForTier = dto?.SuggestionsAppliedForTier,
            RuntimeProfile = RuntimeProfileResolver.NormalizeRuntimeProfile(dto?.RuntimeProfile),
        };

        // Runs after every field is mapped, so it sees the normalized tiers and probe results.
        HardwareBenchState.InferLegacyFields(hw);
        return hw;
    }

    /// <summary>
    /// Two stored layouts are handled. Files recognized by any of three older ids keep every stored
    /// profile, with nulls replaced and missing defaults appended by id. Anything else is rebuilt
    /// from the defaults, taking only key lists for three known ids, so other stored profiles,
    /// languages and display names are dropped.
    /// </summary>
    private static List<ProfileHotkeyBinding> MapProfiles(List<ProfileDto>? dtos)
    {
        // A missing or empty list gives the defaults.
        if (dtos is null || dtos.Count == 0)
            return ProfileHotkeyBinding.CreateDefaults();

        // Older profile layout: keep every stored profile as it is.
        if (dtos.Any(p => p.Id is "dictate_hu" or "dictate_en" or "translate_hu_en"))
        {
            // Order and duplicates are kept as stored; a null id becomes an empty string and a
            // null display name falls back to the id.
            var preserved = dtos.Select(p => new ProfileHotkeyBinding
            {
                Id = p.Id ?? "",
                Keys = p.Keys ?? new List<string>(),
                AsrLanguage = p.AsrLanguage ?? "auto",
                DisplayName = p.DisplayName ?? p.Id ?? "",
            }).ToList();

            // Add any default profile that is missing from the stored list.
            foreach (var fallback in ProfileHotkeyBinding.CreateDefaults())
            {
                // Matched by id only, so a stored profile with a default's id keeps that default
                // out even if its keys are empty.
                if (preserved.All(m => m.Id != fallback.Id))
                    preserved.Add(fallback);
            }

            return preserved;
        }

        // Key lists are written into the defaults by position 0, 1 and 2, so CreateDefaults must
        // return at least three entries whose order matches the ids read below.
        var defaults = ProfileHotkeyBinding.CreateDefaults();
        var existingDictate = dtos.FirstOrDefault(p => p.Id == "record_dictate");
        var existingDictateEn = dtos.FirstOrDefault(p => p.Id == "record_translate_hu_to_en");
        var existingTranslateEn = dtos.FirstOrDefault(p => p.Id == "record_translate_en_to_hu");

        // A null or empty stored key list keeps the default binding; if an id repeats,
        // FirstOrDefault takes its first occurrence.
        if (existingDictate?.Keys?.Count > 0)
            defaults[0].Keys = existingDictate.Keys;
        if (existingDictateEn?.Keys?.Count > 0)
            defaults[1].Keys = existingDictateEn.Keys;
        if (existingTranslateEn?.Keys?.Count > 0)
            defaults[2].Keys = existingTranslateEn.Keys;

        return defaults;
    }

    /// <summary>
    /// Reverses MapFromDto for everything it persists. Presence mode and scale are normalized again
    /// on the way out, and only minutes are written for the update interval. Output refine_enabled
    /// is taken from the AI section's RefineEnabled, so both refine keys hold the same value in a
    /// saved file. Result panel bounds, privacy restore, tray education and trial engagement become
    /// null when unset and are omitted.
    /// </summary>
    private static ConfigDto MapToDto(AppConfig c) => new()
    {
        Version = c.Version,
        Legal = new LegalDto
        {
            EulaVersion = c.Legal.EulaVersion,
            PrivacyVersion = c.Legal.PrivacyVersion,
            ThirdPartyVersion = c.Legal.ThirdPartyVersion,
            AcceptedAtUtc = c.Legal.AcceptedAtUtc,
            MarketingOptOut = c.Legal.MarketingOptOut,
        },
        Ui = new UiDto
        {
            Language = c.Ui.Language,
            OnboardingCompleted = c.Ui.OnboardingCompleted,
            FirstRunCompleted = c.Ui.FirstRunCompleted,
            AiAccuracyNoticeDismissed = c.Ui.AiAccuracyNoticeDismissed,
            OverlayToolbarTipSessions = c.Ui.OverlayToolbarTipSessions,
            Overlay = new OverlayDto
            {
                UseCustomPosition = c.Ui.Overlay.UseCustomPosition,
                Left = c.Ui.Overlay.Left,
                Top = c.Ui.Overlay.Top,
                PresenceMode = OverlayPresenceMode.Normalize(c.Ui.Overlay.PresenceMode),
                ShowInTaskbar = c.Ui.Overlay.ShowInTaskbar,
                TaskbarCollapsed = c.Ui.Overlay.TaskbarCollapsed,
                ScalePercent = OverlayScale.Normalize(c.Ui.Overlay.ScalePercent),
            },
            ResultPanelBounds = c.Ui.ResultPanelBounds.HasValue
                ? new ResultPanelBoundsDto
                {
                    Left = c.Ui.ResultPanelBounds.Left,
                    Top = c.Ui.ResultPanelBounds.Top,
                    Width = c.Ui.ResultPanelBounds.Width,
                    Height = c.Ui.ResultPanelBounds.Height,
                }
                : null,
            TrayEducation = MapTrayEducationDto(c.Ui.TrayEducation),
            TrialEngagement = MapTrialEngagementDto(c.Ui.TrialEngagement),
        },
        Startup = new StartupDto { RunAtWindowsStartup = c.Startup.RunAtWindowsStartup },
        Audio = new AudioDto { DeviceId = c.Audio.DeviceId, SampleRate = c.Audio.SampleRate },
        Engine = new EngineDto
        {
            Hardware = new HardwareDto
            {
                DetectedTier = c.Engine.Hardware.DetectedTier,
                WhisperGpuProbeOk = c.Engine.Hardware.WhisperGpuProbeOk,
                LocalAiBenchTier = c.Engine.Hardware.LocalAiBenchTier,
                DedicatedGpuPresent = c.Engine.Hardware.DedicatedGpuPresent,
                LastProbeUtc = c.Engine.Hardware.LastProbeUtc,
                VulkanComputeAvailable = c.Engine.Hardware.VulkanComputeAvailable,
                UserOverrodeSuggestions = c.Engine.Hardware.UserOverrodeSuggestions,
                SuggestionsAppliedForTier = c.Engine.Hardware.SuggestionsAppliedForTier,
                RuntimeProfile = c.Engine.Hardware.RuntimeProfile,
            },
            Asr = new AsrDto
            {
                Backend = c.Engine.Asr.Backend,
                Model = c.Engine.Asr.Model,
                ModelsDir = c.Engine.Asr.ModelsDir,
                WhisperCli = c.Engine.Asr.WhisperCli,
                Performance = new AsrPerfDto
                {
                    SpeedProfile = c.Engine.Asr.Performance.SpeedProfile,
                    Threads = c.Engine.Asr.Performance.Threads,
                    ThreadPercent = c.Engine.Asr.Performance.ThreadPercent,
                    Processors = c.Engine.Asr.Performance.Processors,
                    BeamSize = c.Engine.Asr.Performance.BeamSize,
                    BestOf = c.Engine.Asr.Performance.BestOf,
                    FlashAttention = c.Engine.Asr.Performance.FlashAttention,
                    NoFallback = c.Engine.Asr.Performance.NoFallback,
                    HighProcessPriority = c.Engine.Asr.Performance.HighProcessPriority,
                },
            },
            ModelHost = c.Engine.ModelHost,
        },
        Output = new OutputDto
        {
            PasteDelayMs = c.Output.PasteDelayMs,
            RefineEnabled = c.Ai.RefineEnabled,
            ShowResultPanelAfterDictation = c.Output.ShowResultPanelAfterDictation,
            AutoPasteAfterDictation = c.Output.AutoPasteAfterDictation,
            KeepLastRecording = c.Output.KeepLastRecording,
            LastDictationMode = c.Output.LastDictationMode,
            GeminateCorrectionEnabled = c.Output.GeminateCorrectionEnabled,
            ActiveContextPresetId = c.Output.ActiveContextPresetId,
            ContextPresetModified = c.Output.ContextPresetModified,
            PrivacyRestore = c.Output.PrivacyRestore is not null
                ? new PrivacyRestoreDto
                {
                    SpeedProfile = c.Output.PrivacyRestore.SpeedProfile,
                    AiBackend = c.Output.PrivacyRestore.AiBackend,
                    AiStyle = c.Output.PrivacyRestore.AiStyle,
                    RefineEnabled = c.Output.PrivacyRestore.RefineEnabled,
                    TranslateEnabled = c.Output.PrivacyRestore.TranslateEnabled,
                }
                : null,
        },
        Api = new ApiDto { BaseUrl = c.Api.BaseUrl },
        Update = new UpdateDto
        {
            FeedUrl = c.Update.FeedUrl,
            AutoCheck = c.Update.AutoCheck,
            CheckIntervalMinutes = c.Update.CheckIntervalMinutes,
            IntervalMigratedV2 = c.Update.IntervalMigratedV2,
        },
        Ai = new AiDto
        {
            Enabled = c.Ai.Enabled,
            RefineEnabled = c.Ai.RefineEnabled,
            TranslateEnabled = c.Ai.TranslateEnabled,
            Backend = c.Ai.Backend,
            Style = c.Ai.Style,
            CloudModel = c.Ai.CloudModel,
            LocalModel = c.Ai.LocalModel,
            LocalLlmOptIn = c.Ai.LocalLlmOptIn,
        },
        Hotkeys = new HotkeysDto { Profiles = c.Hotkeys.Profiles.Select(p => new ProfileDto { Id = p.Id, Keys = p.Keys, AsrLanguage = p.AsrLanguage, DisplayName = p.DisplayName }).ToList() },
        Referral = new ReferralDto
        {
            LinkCopied = c.Referral.LinkCopied,
            LastSeenQualified = c.Referral.LastSeenQualified,
            RewardCelebrated = c.Referral.RewardCelebrated,
        },
        Review = new ReviewDto
        {
            Submitted = c.Review.Submitted,
            RewardCelebrated = c.Review.RewardCelebrated,
        },
    };

    /// <summary>
    /// Root of the YAML tree; each property is one top-level key, named by the underscored
    /// convention, for example AiAccuracyNoticeDismissed becomes ai_accuracy_notice_dismissed.
    /// </summary>
    private sealed class ConfigDto
    {
        /// <summary>
        /// A file without a version key reads as 1.
        /// </summary>
        public int Version { get; set; } = 1;
        public LegalDto? Legal { get; set; }
        public UiDto? Ui { get; set; }
        public StartupDto? Startup { get; set; }
        public AudioDto? Audio { get; set; }
        public EngineDto? Engine { get; set; }
        public OutputDto? Output { get; set; }
        public ApiDto? Api { get; set; }
        public UpdateDto? Update { get; set; }
        public AiDto? Ai { get; set; }

        // Legacy keys, never written back.
        public RefineLegacyDto? Refine { get; set; }
        public TranslationDto? Translation { get; set; }

        public HotkeysDto? Hotkeys { get; set; }
        public ReferralDto? Referral { get; set; }
        public ReviewDto? Review { get; set; }
    }

    /// <summary>
    /// Nullable members let MapFromDto tell a missing key apart from false or 0.
    /// </summary>
    private sealed class ReferralDto
    {
        public bool? LinkCopied { get; set; }

        public int? LastSeenQualified { get; set; }

        public bool? RewardCelebrated { get; set; }
    }

    private sealed class ReviewDto
    {
        public bool? Submitted { get; set; }
        public bool? RewardCelebrated { get; set; }
    }

    private sealed class AiDto
    {
        public bool? Enabled { get; set; }
        public bool? RefineEnabled { get; set; }
        public bool? TranslateEnabled { get; set; }
        public string? Backend { get; set; }
        public string? Style { get; set; }
        public string? CloudModel { get; set; }
        public string? LocalModel { get; set; }
        public bool? LocalLlmOptIn { get; set; }
    }

    private sealed class RefineLegacyDto
    {
        public string? Backend { get; set; }
    }

    private sealed class TranslationDto
    {
        public string? Style { get; set; }
    }

    private sealed class UiDto
    {
        public string? Language { get; set; }
        /// <summary>
        /// Read only for the first-run and presence-mode upgrades; MapToDto never sets it, so saves
        /// write it as false. The other booleans and the tip counter here also read as false or 0
        /// when absent.
        /// </summary>
        public bool WelcomeShown { get; set; }
        public bool OnboardingCompleted { get; set; }
        public bool FirstRunCompleted { get; set; }
        public bool AiAccuracyNoticeDismissed { get; set; }
        public int OverlayToolbarTipSessions { get; set; }
        public OverlayDto? Overlay { get; set; }
        public ResultPanelBoundsDto? ResultPanelBounds { get; set; }
        public TrayEducationDto? TrayEducation { get; set; }
        public TrialEngagementDto? TrialEngagement { get; set; }
    }

    /// <summary>
    /// Timestamps are kept as strings and parsed by ParseIsoTimestamp, so a malformed value is
    /// dropped rather than failing the whole load.
    /// </summary>
    private sealed class TrayEducationDto
    {
        public bool Disabled { get; set; }
        public List<string>? Queue { get; set; }
        public List<string>? KnownIds { get; set; }
        public string? ShownOnLocalDate { get; set; }
        public int ShownOnDateCount { get; set; }
        public string? LastShownAtUtc { get; set; }
    }

    private sealed class TrialEngagementDto
    {
        public double AccumulatedSeconds { get; set; }
        public int? HighestCheckpointShown { get; set; }
        public string? ExtendReason { get; set; }
        public string? LastShownAtUtc { get; set; }
    }

    private sealed class OverlayDto
    {
        public bool? UseCustomPosition { get; set; }
        public int? Left { get; set; }
        public int? Top { get; set; }
        public string? PresenceMode { get; set; }
        public bool? ShowInTaskbar { get; set; }
        public bool? TaskbarCollapsed { get; set; }
        public int? ScalePercent { get; set; }
    }

    private sealed class ResultPanelBoundsDto
    {
        public int? Left { get; set; }
        public int? Top { get; set; }
        public int? Width { get; set; }
        public int? Height { get; set; }
    }

    private sealed class LegalDto
    {
        public string? EulaVersion { get; set; }
        public string? PrivacyVersion { get; set; }
        public string? ThirdPartyVersion { get; set; }
        public DateTimeOffset? AcceptedAtUtc { get; set; }
        public bool? MarketingOptOut { get; set; }
    }

    private sealed class StartupDto
    {
        /// <summary>
        /// Non-nullable: a startup section without this key reads as false.
        /// </summary>
        public bool RunAtWindowsStartup { get; set; }
    }

    private sealed class AudioDto
    {
        public string? DeviceId { get; set; }
        /// <summary>
        /// Non-nullable: an audio section without sample_rate yields 0, not 16000.
        /// </summary>
        public int SampleRate { get; set; }
    }

    private sealed class EngineDto
    {
        public HardwareDto? Hardware { get; set; }
        public AsrDto? Asr { get; set; }
        public string? ModelHost { get; set; }
    }

    /// <summary>
    /// The non-nullable booleans read as false when absent, while DedicatedGpuPresent and
    /// LastProbeUtc can stay null.
    /// </summary>
    private sealed class HardwareDto
    {
        public string? DetectedTier { get; set; }

        public bool WhisperGpuProbeOk { get; set; }

        public string? LocalAiBenchTier { get; set; }

        public bool? DedicatedGpuPresent { get; set; }

        public DateTimeOffset? LastProbeUtc { get; set; }

        public bool VulkanComputeAvailable { get; set; }

        public bool UserOverrodeSuggestions { get; set; }

        public string? SuggestionsAppliedForTier { get; set; }

        public string? RuntimeProfile { get; set; }
    }

    private sealed class AsrDto
    {
        public string? Backend { get; set; }
        /// <summary>
        /// Read only as a second input to NormalizeBackendChoice; MapToDto does not set it, so it
        /// is omitted after a save.
        /// </summary>
        public string? ResolvedBackend { get; set; }
        public string? Model { get; set; }
        public string? ModelsDir { get; set; }
        public string? WhisperCli { get; set; }
        public AsrPerfDto? Performance { get; set; }
    }

    /// <summary>
    /// Non-nullable members mean the fallbacks in MapPerf apply only when the whole performance
    /// section is missing.
    /// </summary>
    private sealed class AsrPerfDto
    {
        public string? SpeedProfile { get; set; }
        public int Threads { get; set; }
        public int ThreadPercent { get; set; }
        public int Processors { get; set; }
        public int BeamSize { get; set; }
        public int BestOf { get; set; }
        public bool FlashAttention { get; set; }
        public bool NoFallback { get; set; }
        public bool HighProcessPriority { get; set; }
    }

    private sealed class OutputDto
    {
        /// <summary>
        /// Non-nullable, so an output section missing paste_delay_ms gives 0 rather than 50, and a
        /// missing refine_enabled gives false.
        /// </summary>
        public int PasteDelayMs { get; set; }
        public bool RefineEnabled { get; set; }
        public bool? ShowResultPanelAfterDictation { get; set; }
        public bool? AutoPasteAfterDictation { get; set; }
        public bool? KeepLastRecording { get; set; }
        /// <summary>
        /// Older key used only as the fallback for show_result_panel_after_dictation; MapToDto does
        /// not set it.
        /// </summary>
        public bool? RemindLastTextRepaste { get; set; }
        public string? LastDictationMode { get; set; }
        public bool? GeminateCorrectionEnabled { get; set; }
        public string? ActiveContextPresetId { get; set; }
        public bool? ContextPresetModified { get; set; }
        public PrivacyRestoreDto? PrivacyRestore { get; set; }
    }

    private sealed class PrivacyRestoreDto
    {
        public string? SpeedProfile { get; set; }
        public string? AiBackend { get; set; }
        public string? AiStyle { get; set; }
        public bool? RefineEnabled { get; set; }
        public bool? TranslateEnabled { get; set; }
    }

    private sealed class ApiDto
    {
        public string? BaseUrl { get; set; }
    }

    private sealed class UpdateDto
    {
        public string? FeedUrl { get; set; }
        public bool? AutoCheck { get; set; }
        public int? CheckIntervalMinutes { get; set; }
        /// <summary>
        /// Older key read only by ResolveUpdateIntervalMinutes and never set on save.
        /// </summary>
        public int? CheckIntervalHours { get; set; }
        public bool? IntervalMigratedV2 { get; set; }
    }

    private sealed class HotkeysDto
    {
        public List<ProfileDto>? Profiles { get; set; }
    }

    /// <summary>
    /// Every member is nullable; MapProfiles supplies the fallback for each.
    /// </summary>
    private sealed class ProfileDto
    {
        public string? Id { get; set; }
        public List<string>? Keys { get; set; }
        public string? AsrLanguage { get; set; }
        public string? DisplayName { get; set; }
    }
}
