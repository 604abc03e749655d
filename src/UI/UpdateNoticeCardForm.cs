namespace SELVILOR.App.UI;

/// <summary>
/// Non-activating card beside the tray with one update message ("a new version is available" or
/// "updated to …"), already worded by the caller: the trial card without its bar. "Got it" closes
/// it; the host closes it when a recording starts.
/// </summary>
internal sealed class UpdateNoticeCardForm : TrialEngagementCardForm
{
    public UpdateNoticeCardForm(string text)
        : base(() => text, ratio: null)
    {
        MinimumSize = new Size(CardWidth, 140);
    }
}
