using System.Windows.Forms;

namespace SELVILOR.App.UI;

/// <summary>
/// Themed replacement for <see cref="MessageBox"/>; defers to <see cref="DarkDialog"/>.
/// </summary>
internal static class TopmostMessageBox
{
    /// <summary>
    /// The signature mirrors MessageBox.Show so calls can switch over unchanged; despite the name,
    /// behavior comes entirely from DarkDialog.
    /// </summary>
    public static DialogResult Show(
        string text,
        string? caption = null,
        MessageBoxButtons buttons = MessageBoxButtons.OK,
        MessageBoxIcon icon = MessageBoxIcon.None,
        MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1)
        => DarkDialog.Show(text, caption, buttons, icon, defaultButton);
}
