/*
 * Builds a small badge that centers a logo, a product label and the version text in one column and
 * pins the control to exactly the size that column needs. The constructor creates the children and
 * lays them out once, and every later layout pass repeats it, so the size follows text changes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SELVILOR.App.UI;

/// <summary>
/// App logo, name, and version stacked in a fixed-size badge.
/// </summary>
public sealed class BrandingBadge : UserControl
{
    private const int LogoPx = 40;
    private const int BadgeWidth = 76;

    private readonly PictureBox _logo;
    private readonly Label _name;
    private readonly Label _version;
    /// <summary>
    /// Set while LayoutBadge runs, because its own Size change raises OnLayout and would otherwise
    /// re-enter it.
    /// </summary>
    private bool _layingOut;

    public BrandingBadge()
    {
        Width = BadgeWidth;
        Anchor = AnchorStyles.Top | AnchorStyles.Right;
        Margin = new Padding(0, 2, 0, 6);
        BackColor = Color.Transparent;

        _logo = new PictureBox
        {
            Image = BrandingArt.CreateBitmap(LogoPx),
            SizeMode = PictureBoxSizeMode.Zoom,
            Size = new Size(LogoPx, LogoPx),
        };

        _name = new Label
        {
            Text = "GarriRa",
            AutoSize = true,
            Font = new Font("Segoe UI Semibold", 9.5f, FontStyle.Bold),
            ForeColor = DarkTheme.TextPrimary,
            TextAlign = ContentAlignment.TopCenter,
        };

        _version = new Label
        {
            Text = AppBranding.Version,
            AutoSize = true,
            Font = new Font("Segoe UI", 8f),
            ForeColor = DarkTheme.TextMuted,
            TextAlign = ContentAlignment.TopCenter,
        };

        Controls.Add(_logo);
        Controls.Add(_name);
        Controls.Add(_version);
        LayoutBadge();
    }

    private void LayoutBadge()
    {
        // The null checks cover layout passes that can run from the constructor's size settings
        // before the children exist.
        if (_layingOut || _logo is null || _name is null || _version is null) return;
        _layingOut = true;
        try
        {
            // Widest text plus 6, but at least 76: texts 50 and 40 wide give 56, so the badge
            // stays 76 and the 40-pixel logo sits at x = (76 - 40) / 2 = 18.
            var contentWidth = Math.Max(BadgeWidth, Math.Max(_name.PreferredWidth, _version.PreferredWidth) + 6);
            _logo.Location = new Point((contentWidth - _logo.Width) / 2, 0);

            var nameTop = _logo.Bottom + 3;
            _name.Location = new Point((contentWidth - _name.PreferredWidth) / 2, nameTop);
            var versionTop = _name.Top + _name.PreferredHeight + 2;

            _version.Location = new Point((contentWidth - _version.PreferredWidth) / 2, versionTop);

            // Version bottom plus 4, but at least logo bottom plus 28: a 17-pixel name and a
            // 14-pixel version give 43 + 17 + 2 + 14 + 4 = 80, which beats 68.
            var contentHeight = Math.Max(
                versionTop + _version.PreferredHeight + 4,
                _logo.Bottom + 28);
            var size = new Size(contentWidth, contentHeight);

            // Clear the size limits so the new size applies, then pin it.
            MinimumSize = Size.Empty;
            MaximumSize = Size.Empty;
            if (Size != size) Size = size;
            // Equal minimum and maximum stop the parent layout from stretching or shrinking the
            // badge.
            MinimumSize = size;
            MaximumSize = size;
        }
        finally
        {
            _layingOut = false;
        }
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        LayoutBadge();
    }

    protected override void Dispose(bool disposing)
    {
        // The bitmap and the two label fonts were created here rather than borrowed, so the badge
        // releases them; base disposal frees neither a PictureBox image nor a label's font.
        if (disposing)
        {
            _logo.Image?.Dispose();
            _name.Font.Dispose();
            _version.Font.Dispose();
        }

        base.Dispose(disposing);
    }
}
