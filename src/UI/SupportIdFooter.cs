/*
 * Shows the stored support id in a strip docked to the bottom of its parent, with a read-only copy
 * of the id, a copy button and a link that opens an e-mail draft whose subject carries the id. The
 * parameterless constructor loads the id from the saved profile and passes it to the internal
 * constructor, which builds everything. When the id is blank, the panel is hidden and no child
 * controls or tooltip are created. The tooltip is not owned by the panel, so it is disposed when
 * the panel is.
 */
using System.Diagnostics;
using SELVILOR.App.Localization;
using SELVILOR.App.Services;

namespace SELVILOR.App.UI;

/// <summary>
/// Banner pinned to the bottom of the main window, displaying the current
/// supporter id. Hidden when no supporter id is stored.
/// </summary>
internal sealed class SupportIdFooter : Panel
{
    public const int FooterHeight = 30;
    private const string SupportEmail = "info@helpdesk.example";
    private readonly string? _supportId;

    /// <summary>
    /// Uses the support id from the saved profile. The internal constructor below lets a caller
    /// supply the id directly.
    /// </summary>
    public SupportIdFooter()
        : this(UserLicenseStore.LoadProfile().SupportId)
    {
    }

    internal SupportIdFooter(string? supportId)
    {
        // Null, empty and whitespace-only ids collapse to null, which makes HasSupportId false.
        // Any other id is trimmed, so "  AB12 " becomes "AB12".
        _supportId = string.IsNullOrWhiteSpace(supportId) ? null : supportId.Trim();
        Dock = DockStyle.Bottom;
        Height = FooterHeight;
        Padding = new Padding(20, 0, 20, 0);
        BackColor = DarkTheme.Background;
        Visible = HasSupportId;

        if (!HasSupportId)
        {
            // Leaves the hidden panel empty. BuildMailtoUri still works in this case and puts an
            // empty id into the subject.
            return;
        }

        var tip = new ToolTip();
        var row = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            BackColor = DarkTheme.Background,
            Margin = Padding.Empty,
            Padding = Padding.Empty,
        };

        var label = new Label
        {
            AutoSize = true,
            Text = Lang.T("subscribe_support_id"),
            ForeColor = DarkTheme.TextMuted,
            Font = DarkTheme.UiFont,
            Margin = new Padding(0, 6, 4, 0),
        };

        var idBox = new TextBox
        {
            Text = _supportId,
            ReadOnly = true,
            BorderStyle = BorderStyle.None,
            BackColor = DarkTheme.Background,
            ForeColor = DarkTheme.TextMuted,
            Font = DarkTheme.UiFont,
            TabStop = false,
            Margin = new Padding(0, 6, 0, 0),
        };
        row.Layout += (_, _) =>
        {
            // The borderless text box does not size itself, so on each layout pass its width is
            // set to the measured text width plus 4 px and the whole id shows. The null-forgiving
            // operator holds because this handler is only attached when an id exists.
            idBox.Width = TextRenderer.MeasureText(_supportId!, idBox.Font).Width + 4;
        };

        var copyButton = new CopyIconButton(Lang.T("support_id_copy"))
        {
            Value = _supportId!,
            Margin = new Padding(4, 2, 12, 0),
        };

        var linkLabel = new LinkLabel
        {
            AutoSize = true,
            Text = Lang.T("subscribe_support_email_link"),
            Font = DarkTheme.UiFont,
            LinkColor = DarkTheme.Accent,
            ActiveLinkColor = DarkTheme.AccentHover,
            VisitedLinkColor = DarkTheme.Accent,
            LinkBehavior = LinkBehavior.HoverUnderline,
            Margin = new Padding(0, 6, 0, 0),
        };
        linkLabel.LinkClicked += (_, _) => OpenEmail();

        var tipText = Lang.T("subscribe_support_id_tip");
        tip.SetToolTip(label, tipText);
        tip.SetToolTip(idBox, tipText);
        tip.SetToolTip(linkLabel, SupportEmail);

        row.Controls.Add(label);
        row.Controls.Add(idBox);
        row.Controls.Add(copyButton);
        row.Controls.Add(linkLabel);
        Controls.Add(row);

        // The ToolTip is not added to the panel's controls, so it is released explicitly when the
        // panel is disposed.
        Disposed += (_, _) => tip.Dispose();
    }

    public bool HasSupportId => _supportId is not null;

    internal string BuildMailtoUri()
    {
        var subject = Lang.T("subscribe_support_email_subject", _supportId ?? string.Empty);
        // Escaping the localized subject keeps spaces, '&' and '?' in it from breaking the query
        // part of the mailto URI.
        return "mailto:" + SupportEmail + "?subject=" + Uri.EscapeDataString(subject);
    }

    private void OpenEmail()
    {
        try
        {
            // UseShellExecute hands the mailto URI to whatever handler the shell has registered,
            // instead of trying to start it as an executable.
            Process.Start(new ProcessStartInfo(BuildMailtoUri())
            {
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            // A missing or failing mail client is only logged as a warning; the user sees no
            // error.
            AppLogger.Warn($"Could not open e-mail client: {ex.Message}");
        }
    }
}
