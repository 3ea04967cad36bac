/*
 * Holds the text, layout, dropdown-key and warning-icon values that ScientificValueControl reads,
 * with defaults set in the property initializers. Normalize repairs an instance in place: null
 * strings get their initializer text back and out-of-range numbers their default. The offsets
 * allowed to be negative, and the combo style, are left untouched. CreateDefault returns an
 * instance that has already passed Normalize.
 */
#nullable disable

using CalteMex.Collections;
using System.Windows.Forms;

namespace WinFormsMdiPrototype;

/// <summary>
/// Runtime settings for ScientificValueControl.
///
/// Why this exists:
/// - ScientificValueControl has repeated dropdowns and layout values.
/// - Keeping this class in a separate file makes the main control easier to read.
///
/// This file intentionally contains no UI code, file loading, or save logic.
/// </summary>
public sealed class ScientificValueControlSettings
{
    /// <summary>
    /// Default JSON/dropdown folder path.
    /// </summary>
    public string DropdownJsonPath { get; set; }
        = CollectionDataPathProvider.DropdownFolder ?? string.Empty;

    /// <summary>
    /// Empty by default; Normalize only turns null into empty.
    /// </summary>
    public string DefaultDropdownJsonPath { get; set; }
        = string.Empty;

    public string SectionTitleText { get; set; } = "Scientific Value";
    public string SectionTitleName { get; set; } = "ScientificValue";
    public string SectionTitleFontFamily { get; set; } = "Segoe UI";
    public float SectionTitleFontSize { get; set; } = 20f;
    /// <summary>
    /// Normalize does not check this, so zero and negative values are kept; the default is 0.
    /// </summary>
    public int SectionTitleY { get; set; }
    /// <summary>
    /// Added to the label column x, so by default the title starts 10 pixels left of the labels.
    /// </summary>
    public int SectionTitleOffsetX { get; set; } = -10;

    /// <summary>
    /// Added to the label x to place every value control: with a label x of 20, the combos and the
    /// note start at 130.
    /// </summary>
    public int ValueLeftOffsetFromLabel { get; set; } = 110;
    public int StartY { get; set; } = 50;
    public int RowHeight { get; set; } = 32;
    /// <summary>
    /// Labels sit 3 pixels below their combo row, while text boxes sit 2 pixels above their row;
    /// Normalize does not check either offset.
    /// </summary>
    public int LabelComboOffsetY { get; set; } = 3;
    public int ValueControlOffsetY { get; set; } = -2;

    /// <summary>
    /// Serves as the width of the combos and the text box, and as the base width for the
    /// warning-icon layout.
    /// </summary>
    public int ValueWidth { get; set; } = 370;
    public int ValueHeight { get; set; } = 27;
    /// <summary>
    /// Height of the multiline note; its row advances by this plus MultilineExtraSpacing instead of
    /// by RowHeight.
    /// </summary>
    public int NoteHeight { get; set; } = 100;
    public int MultilineExtraSpacing { get; set; } = 8;

    public string RarityLocalityLabel { get; set; } = "Rarity / Locality";
    /// <summary>
    /// The CRLF splits the label over two lines.
    /// </summary>
    public string CompletenessPreservationLabel { get; set; } = "Completeness\r\n Preservation";
    public string NewSpeciesLabel { get; set; } = "New Species";
    public string NoteLabel { get; set; } = "Note";

    /// <summary>
    /// Keys passed to LoadDropdownItems for the three combos.
    /// </summary>
    public string RarityLocalityDropdownKey { get; set; } = "ScientificValueRarityLocality";
    public string CompletenessPreservationDropdownKey { get; set; } = "ScientificValueCompletenessPreservation";
    public string NewSpeciesDropdownKey { get; set; } = "ScientificValueNewSpecies";

    public string ControlName { get; set; } = "ScientificValueControl";
    public int ControlWidth { get; set; } = 520;
    /// <summary>
    /// Added to the running y after the last row to give the control height when no fixed height is
    /// used.
    /// </summary>
    public int ControlBottomPadding { get; set; } = 1;
    /// <summary>
    /// DropDownList limits the user to the listed items.
    /// </summary>
    public ComboBoxStyle ComboDropDownStyle { get; set; } = ComboBoxStyle.DropDownList;

    /// <summary>
    /// Size of the warning PictureBox; the width and the spacing also feed the combo layout.
    /// </summary>
    public int WarningIconWidth { get; set; } = 18;
    public int WarningIconHeight { get; set; } = 18;
    public int WarningIconSpacing { get; set; } = 6;
    public int WarningIconYOffset { get; set; } = 4;

    /// <summary>
    /// Base tooltip text; MissingValuePrefix and the item label are appended for a missing item.
    /// </summary>
    public string WarningToolTipText { get; set; } = "Saved value not found in current dropdown list.";
    public string MissingValuePrefix { get; set; } = "Displayed text:";
    public string MissingDropdownItemDescription { get; set; } = "Missing dropdown item";
    
    public static ScientificValueControlSettings CreateDefault()
    {
        var settings = new ScientificValueControlSettings();
        settings.Normalize();
        return settings;
    }

    /// <summary>
    /// Protects the control from empty/null paths and impossible layout values.
    ///
    /// Why this exists:
    /// Runtime settings can come from constructor defaults or from
    /// ApplySettings. This keeps bad values from breaking the layout.
    /// </summary>
    public void Normalize()
    {
        // The string checks restore only null; an empty string passes unchanged.
        if (DropdownJsonPath == null)
            DropdownJsonPath = string.Empty;

        if (DefaultDropdownJsonPath == null)
            DefaultDropdownJsonPath = string.Empty;

        if (SectionTitleText == null)
            SectionTitleText = "Scientific Value";

        if (SectionTitleName == null)
            SectionTitleName = "ScientificValue";

        if (SectionTitleFontFamily == null)
            SectionTitleFontFamily = "Segoe UI";

        if (RarityLocalityLabel == null)
            RarityLocalityLabel = "Rarity / Locality";

        if (CompletenessPreservationLabel == null)
            CompletenessPreservationLabel = "Completeness\r\n Preservation";

        if (NewSpeciesLabel == null)
            NewSpeciesLabel = "New Species";

        if (NoteLabel == null)
            NoteLabel = "Note";

        if (RarityLocalityDropdownKey == null)
            RarityLocalityDropdownKey = "ScientificValueRarityLocality";

        if (CompletenessPreservationDropdownKey == null)
            CompletenessPreservationDropdownKey = "ScientificValueCompletenessPreservation";

        if (NewSpeciesDropdownKey == null)
            NewSpeciesDropdownKey = "ScientificValueNewSpecies";

        if (ControlName == null)
            ControlName = "ScientificValueControl";

        if (WarningToolTipText == null)
            WarningToolTipText = "Saved value not found in current dropdown list.";

        if (MissingValuePrefix == null)
            MissingValuePrefix = "Displayed text:";

        if (MissingDropdownItemDescription == null)
            MissingDropdownItemDescription = "Missing dropdown item";

        // The size checks reject zero too, so StartY 0 becomes 50. The spacing and padding checks
        // accept zero and reset only negatives.
        if (SectionTitleFontSize <= 0f)
            SectionTitleFontSize = 20f;

            if (ValueLeftOffsetFromLabel <= 0)
                ValueLeftOffsetFromLabel = 110;

            if (StartY <= 0)
                StartY = 50;

            if (RowHeight <= 0)
                RowHeight = 32;

            if (ValueWidth <= 0)
                ValueWidth = 370;

            if (ValueHeight <= 0)
                ValueHeight = 27;

            if (NoteHeight <= 0)
                NoteHeight = 100;

            // Zero is valid here, so the note row can advance by NoteHeight alone.
            if (MultilineExtraSpacing < 0)
                MultilineExtraSpacing = 8;

        if (ControlWidth <= 0)
            ControlWidth = 520;

        if (ControlBottomPadding < 0)
            ControlBottomPadding = 1;

        if (WarningIconWidth <= 0)
            WarningIconWidth = 18;

        if (WarningIconHeight <= 0)
            WarningIconHeight = 18;

        if (WarningIconSpacing < 0)
            WarningIconSpacing = 6;

        if (WarningIconYOffset < 0)
            WarningIconYOffset = 4;
    }
}
