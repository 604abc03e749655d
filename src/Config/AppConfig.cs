namespace SELVILOR.App.Config;

/// <summary>
/// The user's settings as the program reads them. ConfigService maps config.yaml onto this model
/// and back; the defaults here are the ones a missing key gets.
/// </summary>
public sealed class AppConfig
{
    public int Version { get; set; } = 1;
    public LegalAcceptanceConfig Legal { get; set; } = new();
    public UiConfig Ui { get; set; } = new();
    public StartupConfig Startup { get; set; } = new();
    public AudioConfig Audio { get; set; } = new();
    public EngineConfig Engine { get; set; } = new();
    public OutputConfig Output { get; set; } = new();
    public ApiConfig Api { get; set; } = new();
    public AiConfig Ai { get; set; } = new();
    public HotkeysConfig Hotkeys { get; set; } = new();
    public UpdateConfig Update { get; set; } = new();
    public ReferralUiConfig Referral { get; set; } = new();
    public ReviewUiConfig Review { get; set; } = new();
}

/// <summary>The legal document versions the user accepted, and when.</summary>
public sealed class LegalAcceptanceConfig
{
    public string? EulaVersion { get; set; }
    public string? PrivacyVersion { get; set; }
    public string? ThirdPartyVersion { get; set; }
    public DateTimeOffset? AcceptedAtUtc { get; set; }
    public bool MarketingOptOut { get; set; }
}

public sealed class UiConfig
{
    public string Language { get; set; } = "hu";
    public bool OnboardingCompleted { get; set; }
    public bool FirstRunCompleted { get; set; }
    public bool AiAccuracyNoticeDismissed { get; set; }
    public int OverlayToolbarTipSessions { get; set; }
    public OverlayPositionConfig Overlay { get; set; } = new();
    public ResultPanelBoundsConfig ResultPanelBounds { get; set; } = new();
    public TrayEducationConfig TrayEducation { get; set; } = new();
    public TrialEngagementConfig TrialEngagement { get; set; } = new();
}

public sealed class OverlayPositionConfig
{
    public bool UseCustomPosition { get; set; }
    public int Left { get; set; }
    public int Top { get; set; }
    public string PresenceMode { get; set; } = "fixed";
    public bool ShowInTaskbar { get; set; } = true;
    public bool TaskbarCollapsed { get; set; }
    public int ScalePercent { get; set; }
}

/// <summary>The result panel's last bounds; HasValue is false until the user has sized it.</summary>
public sealed class ResultPanelBoundsConfig
{
    public bool HasValue { get; set; }
    public int Left { get; set; }
    public int Top { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
}

/// <summary>Progress of the tray education tips; untouched state is not written to the file.</summary>
public sealed class TrayEducationConfig
{
    public bool Disabled { get; set; }
    public List<string>? Queue { get; set; }
    public List<string>? KnownIds { get; set; }
    public string? ShownOnLocalDate { get; set; }
    public int ShownOnDateCount { get; set; }
    public DateTimeOffset? LastShownAtUtc { get; set; }

    public bool HasProgress =>
        Disabled || Queue is { Count: > 0 } || KnownIds is { Count: > 0 }
        || ShownOnLocalDate != null || ShownOnDateCount > 0 || LastShownAtUtc != null;
}

/// <summary>Progress of the trial cards; untouched state is not written to the file.</summary>
public sealed class TrialEngagementConfig
{
    public double AccumulatedSeconds { get; set; }
    public int? HighestCheckpointShown { get; set; }
    public string? ExtendReason { get; set; }
    public DateTimeOffset? LastShownAtUtc { get; set; }

    public bool HasProgress =>
        AccumulatedSeconds > 0 || HighestCheckpointShown != null || ExtendReason != null || LastShownAtUtc != null;
}

public sealed class StartupConfig
{
    public bool RunAtWindowsStartup { get; set; }
}

public sealed class AudioConfig
{
    public string DeviceId { get; set; } = "default";
    public int SampleRate { get; set; } = 16000;
}

public sealed class EngineConfig
{
    public HardwareConfig Hardware { get; set; } = new();
    public AsrEngineConfig Asr { get; set; } = new();
    /// <summary>The host the speech and local AI models are downloaded from.</summary>
    public string ModelHost { get; set; } = "https://huggingface.co";

    /// <summary>The address of a file at <paramref name="path"/> on <see cref="ModelHost"/>.</summary>
    public string ModelUrl(string path) => ModelHost.TrimEnd('/') + "/" + path;
}

/// <summary>What the hardware probe and bench found, and what was suggested from it.</summary>
public sealed class HardwareConfig
{
    public string DetectedTier { get; set; } = "unknown";
    public bool WhisperGpuProbeOk { get; set; }
    public string? LocalAiBenchTier { get; set; }
    public bool? DedicatedGpuPresent { get; set; }
    public DateTimeOffset? LastProbeUtc { get; set; }
    public bool VulkanComputeAvailable { get; set; }
    public bool UserOverrodeSuggestions { get; set; }
    public string? SuggestionsAppliedForTier { get; set; }
    public string RuntimeProfile { get; set; } = "auto";
}

public sealed class AsrEngineConfig
{
    public string Backend { get; set; } = "auto";
    public string Model { get; set; } = "large-v3-turbo-q8_0";
    public string ModelsDir { get; set; } = "./models";
    public string WhisperCli { get; set; } = "./engines/whisper/whisper-cli.exe";
    public AsrPerformanceConfig Performance { get; set; } = new();
}

/// <summary>whisper-cli's decode settings; zeros are filled in by WhisperProfileDefaults.</summary>
public sealed class AsrPerformanceConfig
{
    public string SpeedProfile { get; set; } = "cloud_light";
    public int Threads { get; set; }
    public int ThreadPercent { get; set; } = 80;
    public int Processors { get; set; }
    public int BeamSize { get; set; }
    public int BestOf { get; set; }
    public bool FlashAttention { get; set; } = true;
    public bool NoFallback { get; set; }
    public bool HighProcessPriority { get; set; } = true;
}

public sealed class OutputConfig
{
    public int PasteDelayMs { get; set; } = 50;
    public bool RefineEnabled { get; set; }
    public bool ShowResultPanelAfterDictation { get; set; } = true;
    public bool AutoPasteAfterDictation { get; set; } = true;
    public bool KeepLastRecording { get; set; } = true;
    public string LastDictationMode { get; set; } = CloudLightModes.DictateHu;
    public bool GeminateCorrectionEnabled { get; set; } = true;
    public string ActiveContextPresetId { get; set; } = ContextPresetId.Default;
    public bool ContextPresetModified { get; set; }
    public PrivacyRestoreSnapshot? PrivacyRestore { get; set; }
}

/// <summary>The settings privacy mode changed, kept so that switching it off restores them.</summary>
public sealed class PrivacyRestoreSnapshot
{
    public string SpeedProfile { get; set; } = "cloud_light";
    public string AiBackend { get; set; } = "cloud";
    public string AiStyle { get; set; } = "raw";
    public bool RefineEnabled { get; set; }
    public bool TranslateEnabled { get; set; }
}

/// <summary>The vendor's server; every server call of the program goes to BaseUrl.</summary>
public sealed class ApiConfig
{
    public string BaseUrl { get; set; } = "https://api.vendor.example";
}

public sealed class AiConfig
{
    public bool Enabled { get; set; } = true;
    public bool RefineEnabled { get; set; }
    public bool TranslateEnabled { get; set; }
    public string Backend { get; set; } = "cloud";
    public string Style { get; set; } = "raw";
    public string CloudModel { get; set; } = CloudModelDefaults.Default;
    public string LocalModel { get; set; } = LocalLlmModelCatalog.DefaultId;
    /// <summary>Null while the user has never been asked about local AI.</summary>
    public bool? LocalLlmOptIn { get; set; }
}

public sealed class HotkeysConfig
{
    public List<ProfileHotkeyBinding> Profiles { get; set; } = ProfileHotkeyBinding.CreateDefaults();
}

/// <summary>A dictation profile (language or translation mode) and the chord that records it.</summary>
public sealed class ProfileHotkeyBinding
{
    /// <summary>Every profile records with the one fixed chord that the UI shows.</summary>
    private static readonly string[] FixedKeys = { "Ctrl", "Shift", "Space" };

    public string Id { get; set; } = "";
    public List<string> Keys { get; set; } = new();
    public string AsrLanguage { get; set; } = "auto";
    public string DisplayName { get; set; } = "";

    public static List<ProfileHotkeyBinding> CreateDefaults() => new()
    {
        Create(CloudLightModes.DictateHu, "hu"),
        Create(CloudLightModes.DictateEn, "en"),
        Create(CloudLightModes.TranslateHuEn, "hu"),
    };

    public static void ApplyFixedKeysToAll(List<ProfileHotkeyBinding> profiles)
    {
        foreach (var profile in profiles)
            profile.Keys = FixedKeys.ToList();
    }

    private static ProfileHotkeyBinding Create(string id, string language) => new()
    {
        Id = id,
        Keys = FixedKeys.ToList(),
        AsrLanguage = language,
        DisplayName = id,
    };
}

public sealed class UpdateConfig
{
    public string FeedUrl { get; set; } = "https://vendor.example/updates/latest.json";
    public bool AutoCheck { get; set; } = true;
    public int CheckIntervalMinutes { get; set; } = 5;
    public bool IntervalMigratedV2 { get; set; }
    /// <summary>Not in the file: a downloaded update is always applied by the schedule.</summary>
    public bool AutoInstall { get; set; } = true;
}

public sealed class ReferralUiConfig
{
    public bool LinkCopied { get; set; }
    public int LastSeenQualified { get; set; }
    public bool RewardCelebrated { get; set; }

    /// <summary>Keeps what another copy of the config has already recorded, so no step is shown twice.</summary>
    public void MergeFrom(ReferralUiConfig other)
    {
        LinkCopied |= other.LinkCopied;
        LastSeenQualified = Math.Max(LastSeenQualified, other.LastSeenQualified);
        RewardCelebrated |= other.RewardCelebrated;
    }
}

public sealed class ReviewUiConfig
{
    public bool Submitted { get; set; }
    public bool RewardCelebrated { get; set; }

    /// <summary>Keeps what another copy of the config has already recorded.</summary>
    public void MergeFrom(ReviewUiConfig other)
    {
        Submitted |= other.Submitted;
        RewardCelebrated |= other.RewardCelebrated;
    }
}
