using SELVILOR.App.Config;

namespace SELVILOR.App.Services;

/// <summary>
/// When the trial cards appear. Dictated audio adds up in config.Ui.TrialEngagement; every
/// <see cref="CheckpointWidth"/> of it is a checkpoint: 1 to 5 are the progress cards (5 to 25
/// minutes, <see cref="Threshold"/> being the full bar), and checkpoint <see cref="RewardCheckpoint"/>
/// asks the server for the usage reward week. Cards keep <see cref="MinCardSpacing"/> apart, and a
/// trial that is about to end with little use asks for the grace week.
/// </summary>
internal static class TrialEngagementPolicy
{
    public static readonly TimeSpan CheckpointWidth = TimeSpan.FromMinutes(5);

    /// <summary>The usage the progress cards count towards: five checkpoints.</summary>
    public static readonly TimeSpan Threshold = TimeSpan.FromMinutes(25);

    /// <summary>The checkpoint past the threshold that earns the reward week; no checkpoint follows it.</summary>
    public const int RewardCheckpoint = 6;

    /// <summary>The shortest time between two trial cards.</summary>
    public static readonly TimeSpan MinCardSpacing = TimeSpan.FromMinutes(10);

    /// <summary>
    /// After the first trial card, the first tray tip waits this long, so the two don't appear
    /// together.
    /// </summary>
    public static readonly TimeSpan CheckpointZeroToFirstTrayTipDelay = TimeSpan.FromMinutes(2);

    /// <summary>How close to the trial's end the grace week is asked for ("expires tomorrow").</summary>
    public static readonly TimeSpan GraceWindow = TimeSpan.FromDays(1);

    /// <summary>
    /// Adds a dictation's audio and returns the checkpoint it reached when that is past the
    /// highest one shown so far (which becomes it); null otherwise. A long dictation that crosses
    /// several checkpoints returns only the last. Nothing advances past the reward checkpoint.
    /// </summary>
    public static int? TryAccumulateAndAdvance(TrialEngagementConfig engagement, double audioSeconds)
    {
        if (audioSeconds > 0)
            engagement.AccumulatedSeconds += audioSeconds;

        var reached = (int)Math.Min(RewardCheckpoint, Math.Floor(engagement.AccumulatedSeconds / CheckpointWidth.TotalSeconds));
        if (reached <= (engagement.HighestCheckpointShown ?? 0))
            return null;

        engagement.HighestCheckpointShown = reached;
        return reached;
    }

    /// <summary>
    /// True when no extension was granted yet, the trial ends within <see cref="GraceWindow"/>
    /// (and has not ended), and the dictated audio is still below <see cref="Threshold"/>.
    /// </summary>
    public static bool IsGraceEligible(TrialEngagementConfig engagement, DateTimeOffset? expiresAtUtc, DateTimeOffset nowUtc)
    {
        if (engagement.ExtendReason != null || expiresAtUtc is not { } expires)
            return false;

        var left = expires - nowUtc;
        return left > TimeSpan.Zero && left <= GraceWindow
            && engagement.AccumulatedSeconds < Threshold.TotalSeconds;
    }

    /// <summary>Zero when a card may show now, else the time left until the spacing allows one.</summary>
    public static TimeSpan GetShowDelay(TrialEngagementConfig engagement, DateTimeOffset nowUtc)
    {
        if (engagement.LastShownAtUtc is not { } last)
            return TimeSpan.Zero;

        // A clock set back never makes the wait longer than the spacing itself.
        var wait = last + MinCardSpacing - nowUtc;
        return wait <= TimeSpan.Zero ? TimeSpan.Zero : wait > MinCardSpacing ? MinCardSpacing : wait;
    }

    public static void MarkShown(TrialEngagementConfig engagement, DateTimeOffset nowUtc)
    {
        engagement.LastShownAtUtc = nowUtc;
    }
}
