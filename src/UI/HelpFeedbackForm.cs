/*
 * Shows a modal card with three large buttons for the feedback kinds bug, feature and rating, and
 * reports which one was clicked. Each button's click handler stores its fixed type string in
 * SelectedType, sets the dialog result to OK and closes the card. ShowPick creates the dialog,
 * shows it and disposes it, and returns that string, or null when the dialog closed any other way.
 * The title, intro and button texts all come from Lang.T lookups.
 */
using System.Windows.Forms;
using SELVILOR.App.Localization;

namespace SELVILOR.App.UI;

public sealed class HelpFeedbackForm : DarkCardForm
{
    /// <summary>
    /// Stays null until a choice button is clicked, and only the button handlers set it.
    /// </summary>
    public string? SelectedType { get; private set; }

    public HelpFeedbackForm()
    {
        CardTitle = Lang.T("help_feedback_title");
        StartPosition = FormStartPosition.CenterScreen;
        Width = 480;
        Height = 410;
        // The minimum matches the starting size, so the window can grow but never shrink below 480
        // x 410.
        MinimumSize = new System.Drawing.Size(480, 410);

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 4,
            Padding = new Padding(20, 20, 20, 20),
            BackColor = DarkTheme.Background,
        };
        // There are four auto-size rows, one for each control added below: the intro first, then
        // the three choice buttons in that order.
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        // A maximum width of 416 matches the button width, so the intro wraps to the same column;
        // a height of 0 leaves its height unbounded.
        var intro = new Label
        {
            AutoSize = true,
            MaximumSize = new System.Drawing.Size(416, 0),
            Margin = new Padding(0, 0, 0, 16),
            Font = DarkTheme.HelpFont,
            ForeColor = DarkTheme.TextMuted,
            BackColor = System.Drawing.Color.Transparent,
            Text = Lang.T("help_feedback_intro"),
        };

        var bugBtn = BuildChoiceButton(Lang.T("help_feedback_bug"), Lang.T("help_feedback_bug_desc"),
            "bug", 12);
        var featureBtn = BuildChoiceButton(Lang.T("help_feedback_feature"), Lang.T("help_feedback_feature_desc"),
            "feature", 12);
        // The last button gets no bottom gap, while the first two are spaced 12 px apart.
        var ratingBtn = BuildChoiceButton(Lang.T("help_feedback_rating"), Lang.T("help_feedback_rating_desc"),
            "rating", 0);

        layout.Controls.Add(intro, 0, 0);
        layout.Controls.Add(bugBtn, 0, 1);
        layout.Controls.Add(featureBtn, 0, 2);
        layout.Controls.Add(ratingBtn, 0, 3);

        ContentPanel.Controls.Add(layout);
        // Theming runs after every control is in place, so it reaches the whole tree.
        DarkTheme.ApplyRecursive(ContentPanel.Controls);
    }

    private Button BuildChoiceButton(string title, string desc, string type, int bottomGap)
    {
        // Title and description share one button text, split by a newline and left-aligned inside
        // the fixed 416 x 72 box.
        var button = new Button
        {
            AutoSize = false,
            Width = 416,
            Height = 72,
            Margin = new Padding(0, 0, 0, bottomGap),
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
            Padding = new Padding(16, 12, 16, 12),
            Text = $"{title}{Environment.NewLine}{desc}",
            Font = DarkTheme.UiFont,
        };
        DarkTheme.StyleButton(button, DarkTheme.ButtonKind.Secondary);
        // The lambda captures this button's type string. DialogResult is set before Close so that
        // ShowDialog returns OK.
        button.Click += (_, _) =>
        {
            SelectedType = type;
            DialogResult = DialogResult.OK;
            Close();
        };
        return button;
    }

    public static string? ShowPick(IWin32Window? owner)
    {
        using var dialog = new HelpFeedbackForm();
        // The using declaration disposes the dialog only after SelectedType has been read. Any
        // result other than OK, such as closing the card, gives null.
        return dialog.ShowDialog(owner) == DialogResult.OK ? dialog.SelectedType : null;
    }
}
