using System.Drawing;
using System.Windows.Forms;
using SELVILOR.App.Localization;

namespace SELVILOR.App.UI;

/// <summary>Extension methods spanning multiple UI concerns.</summary>
internal static class ControlHierarchyExtensions
{
    /// <summary>Whether control is a descendant of ancestor in the parent hierarchy.</summary>
    public static bool IsChildOf(this Control control, Control ancestor)
    {
        // The walk starts at the parent, so a control is never reported as a child of itself.
        for (Control? current = control.Parent; current != null; current = current.Parent)
        {
            if (current == ancestor) return true;
        }
        return false;
    }
}

/// <summary>
/// Centralized color mapping for the overlay legend.
/// Single source of truth for component colors across schematic and list.
/// </summary>
internal static class OverlayLegendPalette
{
    // Mode group — context preset + three tools
    public static readonly Color Mode = DarkTheme.ActiveAccent;

    // Capsule group — start, redo, pin
    public static readonly Color Start = DarkTheme.ActiveAccent;
    /// <summary>
    /// Pin gets its own warning color while start and redo share the accent, so the list and
    /// schematic show the pin apart from the other capsule buttons.
    /// </summary>
    public static readonly Color Pin = DarkTheme.Warning;

    // Tone group — three writing styles
    public static readonly Color Tone = DarkTheme.Success;
}

/// <summary>
/// Modal legend window that displays the overlay-component color/number map.
///
/// Two surfaces depending on orchestrator phase:
/// - Intro: the primary button advances to the next step.
/// - Finale: a tray tip is shown and the primary button finishes onboarding.
/// </summary>
internal sealed class OverlayLegendForm : DarkCardForm
{
    /// <summary>Initial schematic row height; grows to fit the schematic when needed.</summary>
    private const int SchematicHeight = 160;

    private readonly OverlayLegendPhase _phase;
    private readonly Label _introLabel;
    private readonly Label _trayTipLabel;
    private readonly Button _primaryButton;
    private readonly List<(LegendRow Row, Label CaptionLabel, Label DescLabel)> _rowLabels = new();

    /// <summary>Creates the legend form for the requested orchestrator phase.</summary>
    public OverlayLegendForm(OverlayLegendPhase phase = OverlayLegendPhase.Finale)
    {
        _phase = phase;
        ShowCloseButton = false;
        // Initial size differs by phase only to make room for the tray-tip row; the minimum size
        // still lets the list scroll when the window is smaller.
        ClientSize = new Size(800, phase == OverlayLegendPhase.Finale ? 808 : 768);
        MinimumSize = new Size(520, 420);

        var content = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 5,
            BackColor = DarkTheme.Background,
            Padding = new Padding(20, 16, 20, 16),
        };
        content.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
        content.RowStyles.Add(new RowStyle(SizeType.Absolute, SchematicHeight));
        content.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        // The tray-tip row collapses to zero height in the Intro phase, so the hidden label takes
        // no space; the window is also 40 px shorter there (768 vs 808), close to that row's 48
        // px.
        content.RowStyles.Add(new RowStyle(SizeType.Absolute, phase == OverlayLegendPhase.Finale ? 48F : 0F));
        content.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        _introLabel = new Label
        {
            Dock = DockStyle.Fill,
            AutoSize = false,
            ForeColor = DarkTheme.TextMuted,
            Font = DarkTheme.HelpFont,
            TextAlign = ContentAlignment.MiddleLeft,
            BackColor = Color.Transparent,
        };

        var schematic = new OverlayLegendSchematic
        {
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 8, 0, 12),
        };

        // The schematic's RequiredHeight can exceed the initial row height.
        // Keep the dedicated schematic row sized to that requirement so the
        // labels are never clipped.
        schematic.Layout += (_, _) =>
        {
            // RequiredHeight excludes the schematic's own margin, so the 8 + 12 px of vertical
            // margin are added; without them the row would still clip by 20 px.
            int required = schematic.RequiredHeight + schematic.Margin.Vertical;
            // The row only grows, never shrinks, so repeated layout passes cannot make it
            // oscillate, and a later smaller requirement keeps the larger height.
            if (content.RowStyles[1].Height < required)
                content.RowStyles[1].Height = required;
        };

        _trayTipLabel = new Label
        {
            Dock = DockStyle.Fill,
            AutoSize = false,
            ForeColor = DarkTheme.TextPrimary,
            Font = DarkTheme.HelpFont,
            TextAlign = ContentAlignment.TopLeft,
            BackColor = Color.Transparent,
            Margin = new Padding(0, 12, 0, 0),
            Visible = phase == OverlayLegendPhase.Finale,
        };

        content.Controls.Add(_introLabel, 0, 0);
        content.Controls.Add(schematic, 0, 1);
        content.Controls.Add(BuildLegendListScroll(), 0, 2);
        content.Controls.Add(_trayTipLabel, 0, 3);

        // Right-to-left flow keeps the primary button at the right edge; auto-size lets the last
        // table row fit the button height.
        var buttonFlow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            BackColor = Color.Transparent,
            Margin = new Padding(0, 12, 0, 0),
        };

        _primaryButton = new Button
        {
            AutoSize = true,
            Padding = new Padding(20, 4, 20, 4),
            Margin = new Padding(0),
        };
        DarkTheme.StyleButton(_primaryButton, DarkTheme.ButtonKind.Primary);
        // The primary button only closes the form in both phases; the caller reads Phase to decide
        // whether to advance or finish onboarding.
        _primaryButton.Click += (_, _) => Close();
        buttonFlow.Controls.Add(_primaryButton);

        content.Controls.Add(buttonFlow, 0, 4);
        ContentPanel.Controls.Add(content);

        // Subscribing before the first ApplyTexts means a language switch while the form is open
        // updates every label in place.
        Lang.Changed += OnLanguageChanged;
        ApplyTexts();
    }

    /// <summary>Orchestrator phase this form was created for.</summary>
    internal OverlayLegendPhase Phase => _phase;

    /// <summary>Builds a scrollable hull around the legend list so it fits any window height.</summary>
    private Control BuildLegendListScroll()
    {
        var panel = new Panel
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            BackColor = Color.Transparent,
            Margin = new Padding(0),
            Padding = new Padding(0),
        };

        // The list is docked to the top and auto-sized inside an auto-scrolling panel, so it keeps
        // its natural height and the panel scrolls instead of squeezing rows.
        var inner = BuildLegendList();
        inner.Dock = DockStyle.Top;
        inner.AutoSize = true;
        inner.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        panel.Controls.Add(inner);

        return panel;
    }

    /// <summary>Builds the text list of components with their numbers and short descriptions.</summary>
    private TableLayoutPanel BuildLegendList()
    {
        var list = new TableLayoutPanel
        {
            ColumnCount = 3,
            RowCount = Rows.Length,
            BackColor = Color.Transparent,
            Margin = new Padding(0),
            Padding = new Padding(0),
        };
        // The first column is fixed at 28 px to hold the 24 px number label plus its 4 px right
        // margin, so captions line up across rows.
        list.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 28F));
        list.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        // Descriptions take the remaining width so long localized texts wrap into that column
        // rather than widening the table.
        list.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));

        for (int index = 0; index < Rows.Length; index++)
        {
            var row = Rows[index];
            // Every row is auto-sized so wrapped descriptions and larger header fonts set their
            // own height.
            list.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            if (row.IsHeader)
            {
                var header = new Label
                {
                    AutoSize = true,
                    Font = DarkTheme.HeaderFont,
                    ForeColor = DarkTheme.TextPrimary,
                    BackColor = Color.Transparent,
                    Margin = new Padding(0, index == 0 ? 0 : 12, 0, 4),
                };
                list.Controls.Add(header, 0, index);
                // Headers span all three columns so long group titles are not squeezed into the 28
                // px number column.
                list.SetColumnSpan(header, 3);

                // A header has no separate description label, so the same label fills both slots;
                // ApplyTexts skips the description for headers so the caption is not overwritten
                // with an empty string.
                _rowLabels.Add((row, header, header));
            }
            else
            {
                var number = new Label
                {
                    AutoSize = false,
                    Width = 24,
                    Height = 20,
                    Text = row.Number.ToString(),
                    Font = DarkTheme.HeaderFont,
                    ForeColor = row.Color,
                    BackColor = Color.Transparent,
                    TextAlign = ContentAlignment.MiddleLeft,
                    Margin = new Padding(0, 2, 4, 2),
                };

                var caption = new Label
                {
                    AutoSize = true,
                    Font = DarkTheme.HeaderFont,
                    ForeColor = DarkTheme.TextPrimary,
                    BackColor = Color.Transparent,
                    Margin = new Padding(0, 3, 8, 3),
                };

                var description = new Label
                {
                    AutoSize = true,
                    Font = DarkTheme.UiFont,
                    ForeColor = DarkTheme.TextMuted,
                    BackColor = Color.Transparent,
                    Margin = new Padding(0, 4, 0, 3),
                };

                list.Controls.Add(number, 0, index);
                list.Controls.Add(caption, 1, index);
                list.Controls.Add(description, 2, index);

                _rowLabels.Add((row, caption, description));
            }
        }

        return list;
    }

    private void OnLanguageChanged() => ApplyTexts();

    /// <summary>Applies localized texts to window title, static labels, and every dynamic row.</summary>
    private void ApplyTexts()
    {
        // Lang.Changed can still fire after disposal if the handler runs during teardown; touching
        // disposed labels then would throw.
        if (IsDisposed) return;

        CardTitle = Lang.T("onboarding_legend_title");
        _introLabel.Text = Lang.T("onboarding_legend_intro");
        _primaryButton.Text = _phase == OverlayLegendPhase.Orient
            ? Lang.T("onboarding_next")
            : Lang.T("onboarding_done");
        _trayTipLabel.Text = _phase == OverlayLegendPhase.Finale
            ? Lang.T("onboarding_legend_tray_tip")
            : string.Empty;

        foreach (var (row, captionLabel, descLabel) in _rowLabels)
        {
            // A literal caption wins over the key, which keeps mode labels such as "HU" identical
            // in every language.
            captionLabel.Text = row.ResolveCaption();
            if (!row.IsHeader)
                descLabel.Text = row.ResolveDescription();
        }
    }

    protected override void Dispose(bool disposing)
    {
        // Lang is static and outlives the form, so the subscription must be removed or the form
        // stays reachable and keeps receiving language changes.
        if (disposing)
            Lang.Changed -= OnLanguageChanged;
        base.Dispose(disposing);
    }

    /// <summary>Static legend definition: group header, number + color, caption, and help tooltip.</summary>
    internal sealed record LegendRow(int Number, Color Color, string? CaptionKey, string? DescriptionKey, string? CaptionLiteral, bool IsHeader)
    {
        /// <summary>Creates a group header row with a localized caption.</summary>
        public static LegendRow Header(string key) => new(0, Color.Empty, key, null, null, IsHeader: true);

        /// <summary>Creates a standard legend row with a number, color, caption, and help tooltip.</summary>
        public static LegendRow Entry(int number, Color color, string? captionKey, string? descriptionKey, string? captionLiteral = null)
            => new(number, color, captionKey, descriptionKey, captionLiteral, false);

        /// <summary>Resolves the row caption via the literal override or the localization table.</summary>
        public string ResolveCaption() => CaptionLiteral ?? (CaptionKey is null ? string.Empty : Lang.T(CaptionKey));

        /// <summary>Resolves the row description via the localization table.</summary>
        public string ResolveDescription() => DescriptionKey is null ? string.Empty : Lang.T(DescriptionKey);
    }

    /// <summary>
    /// Row order is the display order and the list row index; numbers 1 to 10 must match the
    /// numbers drawn on the schematic, and headers carry Number 0, which is never rendered.
    /// </summary>
    private static readonly LegendRow[] Rows =
    [
        LegendRow.Header("onboarding_legend_group_mode"),
        LegendRow.Entry(1, OverlayLegendPalette.Mode, "context_preset_privacy_name", "context_preset_privacy_tip"),
        LegendRow.Entry(2, OverlayLegendPalette.Mode, null, "overlay_mode_hu_tip", "HU"),
        LegendRow.Entry(3, OverlayLegendPalette.Mode, null, "overlay_mode_en_tip", "EN"),
        LegendRow.Entry(4, OverlayLegendPalette.Mode, null, "overlay_mode_translate_tip", "HU → EN"),
        LegendRow.Header("onboarding_legend_group_capsule"),
        LegendRow.Entry(5, OverlayLegendPalette.Start, "onboarding_legend_caption_start", "overlay_start_tip"),
        LegendRow.Entry(6, OverlayLegendPalette.Start, "onboarding_legend_caption_redo", "overlay_redo_tip"),
        LegendRow.Entry(7, OverlayLegendPalette.Pin, "onboarding_legend_caption_pin", "overlay_presence_fixed_on_tip"),
        LegendRow.Header("onboarding_legend_group_tone"),
        LegendRow.Entry(8, OverlayLegendPalette.Tone, "ai_style_raw", "overlay_ai_raw_tip"),
        LegendRow.Entry(9, OverlayLegendPalette.Tone, "ai_style_friendly", "overlay_ai_friendly_tip"),
        LegendRow.Entry(10, OverlayLegendPalette.Tone, "ai_style_business", "overlay_ai_business_tip"),
    ];
}
