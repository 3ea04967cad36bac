/*
 * Holds the settings for a matrix description control: sizes and offsets, label and tooltip texts,
 * dropdown keys, JSON property names and separators, each with a default set by its initializer.
 * Normalize repairs an instance in place. It puts back the default for any null string and for any
 * number outside its accepted range, and keeps every value that passes. CreateDefault builds an
 * instance and runs Normalize once. The setters check nothing, so code that fills the properties
 * from outside needs to call Normalize afterwards.
 */
namespace WinFormsMdiPrototype;

public sealed class MatrixDescription2ControlSettings
{
    /// <summary>
    /// Returns a new instance holding the initializer values, passed through Normalize. Each call
    /// yields a separate object, so changing one returned instance leaves later defaults untouched.
    /// </summary>
    public static MatrixDescription2ControlSettings CreateDefault()
    {
        var settings = new MatrixDescription2ControlSettings();
        settings.Normalize();
        return settings;
    }

    /// <summary>
    /// Only nulls and rejected numbers are replaced: an empty string, or a number inside its range,
    /// is kept as it is. Properties not named here (SectionTitleY, SectionTitleXOffset,
    /// FreeTextCheckboxX, FreeTextCheckboxY and PairLeftLabelXOffset) accept any value. Running it
    /// twice gives the same result as running it once.
    /// </summary>
    public void Normalize()
    {
        // A null path becomes an empty string, not the CollectionDataPathProvider.DropdownFolder
        // value that the property initializer uses.
        DropdownJsonPath ??= string.Empty;
        ControlName ??= "MatrixDescription2Control";

        // Sizes checked with <= 0 reject zero as well as negatives, so a ControlWidth of 0 becomes
        // 545. Values checked with < 0, such as FinalHeightPadding, keep zero: 0 stays 0, while -3
        // becomes 1.
        if (ControlWidth <= 0)
        {
            ControlWidth = 545;
        }

        if (FinalHeightPadding < 0)
        {
            FinalHeightPadding = 1;
        }

        SectionName ??= "MatrixDescription2";
        SectionTitleText ??= "Matrix Description 2";
        SectionTitleFontFamily ??= "Segoe UI";

        // The font size is a float, so a value such as 0.5 passes and is kept; only 0 or less is
        // reset to 20.
        if (SectionTitleFontSize <= 0)
        {
            SectionTitleFontSize = 20;
        }

        FreeTextCheckboxName ??= "chk_FreeTextMode";
        FreeTextCheckboxText ??= "Text mode";
        FreeTextCheckboxToolTip ??= "Switch between dropdown mode and free text mode.";

        if (ValueXOffset <= 0)
        {
            ValueXOffset = 110;
        }

        if (StartY <= 0)
        {
            StartY = 50;
        }

        if (RowHeight <= 0)
        {
            RowHeight = 34;
        }

        if (ControlHeight <= 0)
        {
            ControlHeight = 27;
        }

        // This is the only normalized number allowed to be negative. Anything from -50 to 50
        // inclusive is kept. A value outside that range, for example 60 or -51, is reset to -2
        // rather than clamped to the nearest bound.
        if (ValueControlOffsetY < -50 || ValueControlOffsetY > 50)
        {
            ValueControlOffsetY = -2;
        }

        if (ComboWidth <= 0)
        {
            ComboWidth = 370;
        }

        if (TextBoxWidth <= 0)
        {
            TextBoxWidth = 370;
        }

        if (SmallComboWidth <= 0)
        {
            SmallComboWidth = 110;
        }

        if (WarningIconWidth <= 0)
        {
            WarningIconWidth = 18;
        }

        if (WarningIconHeight <= 0)
        {
            WarningIconHeight = 18;
        }

        // This offset and the next three accept zero; only a negative value is replaced by its
        // default.
        if (WarningIconSpacing < 0)
        {
            WarningIconSpacing = 6;
        }

        if (WarningIconYOffset < 0)
        {
            WarningIconYOffset = 4;
        }

        if (TextBoxTopOffset < 0)
        {
            TextBoxTopOffset = 2;
        }

        if (ComboLabelYOffset < 0)
        {
            ComboLabelYOffset = 3;
        }

        if (PairLabelWidth <= 0)
        {
            PairLabelWidth = 72;
        }

        if (PairTextWidth <= 0)
        {
            PairTextWidth = 110;
        }

        if (PairGap < 0)
        {
            PairGap = 12;
        }

        if (Pair2TextWidth <= 0)
        {
            Pair2TextWidth = 110;
        }

        if (NoteHeight <= 0)
        {
            NoteHeight = 80;
        }

        if (MultilineExtraSpacing < 0)
        {
            MultilineExtraSpacing = 8;
        }

        LabelNote ??= "Note";
        LabelRockType ??= "Rock Type";
        LabelColor ??= "Color";
        LabelShape ??= "Shape";
        LabelUnitOfMeasure ??= "Unit of Measure";
        LabelMatrixWidth ??= "Width";
        LabelMatrixLength ??= "Length";
        LabelMatrixThickness ??= "Thickness";
        LabelApproximateVolume ??= "Volume";
        LabelWeight ??= "Weight";
        LabelWeightUnit ??= "Weight Unit";

        RockTypeDropdownKey ??= "RockType";
        MatrixColorDropdownKey ??= "MatrixColor";
        MatrixShapeDropdownKey ??= "MatrixShape";
        MatrixUnitOfMeasureDropdownKey ??= "MatrixUnitOfMeasure";
        WeightUnitDropdownKey ??= "WeightUnit";

        // Each default format string carries one {0} placeholder. Normalize checks only for null,
        // so a replacement string without a placeholder is kept as given.
        MissingGuidTooltipFormat ??= "{0}: the saved GUID no longer exists in the dropdown. The original text is shown.";
        MissingValueTooltipFormat ??= "Saved value not found in dropdown list. Displayed text: \"{0}\"";
        MissingDropdownItemDescription ??= "Missing dropdown item";
        MissingDropdownItemToolTipFormat ??= "Saved value not found in dropdown list. Displayed text: \"{0}\"";

        DropdownsRootPropertyName ??= "Dropdowns";
        DropdownItemsPropertyName ??= "Items";
        DropdownIdPropertyName ??= "Id";
        DropdownLabelPropertyName ??= "Label";
        DropdownDescriptionPropertyName ??= "Description";
        DropdownFieldsPropertyName ??= "Fields";

        // Field names and separators are not checked for content: an empty separator is kept, and
        // only null is reset.
        MatrixColorPrimaryField ??= "PrimaryColor";
        MatrixColorSecondaryField ??= "SecondaryColor";
        MatrixColorPatternField ??= "Pattern";
        MatrixColorToneField ??= "Tone";
        MatrixColorCommentField ??= "Comment";

        MatrixColorLeftSeparator ??= " / ";
        MatrixColorRightSeparator ??= " - ";
        MatrixColorMiddleSeparator ??= " - ";
    }

    /// <summary>
    /// The initializer reads CollectionDataPathProvider.DropdownFolder once for each new instance
    /// and falls back to an empty string when it is null.
    /// </summary>
    public string DropdownJsonPath { get; set; } = CalteMex.Collections.CollectionDataPathProvider.DropdownFolder ?? string.Empty;
    public string ControlName { get; set; } = "MatrixDescription2Control";

    public int ControlWidth { get; set; } = 545;
    public int FinalHeightPadding { get; set; } = 1;

    public string SectionName { get; set; } = "MatrixDescription2";
    public string SectionTitleText { get; set; } = "Matrix Description 2";
    public string SectionTitleFontFamily { get; set; } = "Segoe UI";
    public float SectionTitleFontSize { get; set; } = 20F;
    /// <summary>
    /// SectionTitleY starts at 0 and, like SectionTitleXOffset, is never checked by Normalize, so
    /// negative values survive.
    /// </summary>
    public int SectionTitleY { get; set; }
    public int SectionTitleXOffset { get; set; } = -10;

    public string FreeTextCheckboxName { get; set; } = "chk_FreeTextMode";
    public string FreeTextCheckboxText { get; set; } = "Text mode";
    /// <summary>
    /// The checkbox position is not normalized; any value, including a negative one, is kept.
    /// </summary>
    public int FreeTextCheckboxX { get; set; } = 390;
    public int FreeTextCheckboxY { get; set; } = 12;
    public string FreeTextCheckboxToolTip { get; set; } = "Switch between dropdown mode and free text mode.";

    public int ValueXOffset { get; set; } = 110;
    public int StartY { get; set; } = 50;
    public int RowHeight { get; set; } = 34;
    public int ControlHeight { get; set; } = 27;
    public int ValueControlOffsetY { get; set; } = -2;

    public int ComboWidth { get; set; } = 370;
    public int TextBoxWidth { get; set; } = 370;
    public int SmallComboWidth { get; set; } = 110;

    public int WarningIconWidth { get; set; } = 18;
    public int WarningIconHeight { get; set; } = 18;
    public int WarningIconSpacing { get; set; } = 6;
    public int WarningIconYOffset { get; set; } = 4;
    public int TextBoxTopOffset { get; set; } = 2;
    public int ComboLabelYOffset { get; set; } = 3;

    public int PairLabelWidth { get; set; } = 72;
    public int PairTextWidth { get; set; } = 110;
    public int PairGap { get; set; } = 12;

    public int Pair2TextWidth { get; set; } = 110;
    /// <summary>
    /// Normalize has no check for PairLeftLabelXOffset, unlike the pair widths around it.
    /// </summary>
    public int PairLeftLabelXOffset { get; set; } = 110;

    public int NoteHeight { get; set; } = 80;
    public int MultilineExtraSpacing { get; set; } = 8;

    public string LabelRockType { get; set; } = "Rock Type";
    public string LabelColor { get; set; } = "Color";
    public string LabelShape { get; set; } = "Shape";
    public string LabelUnitOfMeasure { get; set; } = "Unit of Measure";
    public string LabelMatrixWidth { get; set; } = "Width";
    public string LabelMatrixLength { get; set; } = "Length";
    public string LabelMatrixThickness { get; set; } = "Thickness";
    public string LabelApproximateVolume { get; set; } = "Volume";
    public string LabelWeight { get; set; } = "Weight";
    public string LabelWeightUnit { get; set; } = "Weight Unit";
    public string LabelNote { get; set; } = "Note";

    public string RockTypeDropdownKey { get; set; } = "RockType";
    public string MatrixColorDropdownKey { get; set; } = "MatrixColor";
    public string MatrixShapeDropdownKey { get; set; } = "MatrixShape";
    public string MatrixUnitOfMeasureDropdownKey { get; set; } = "MatrixUnitOfMeasure";
    public string WeightUnitDropdownKey { get; set; } = "WeightUnit";

    public string MissingGuidTooltipFormat { get; set; } =
        "{0}: the saved GUID no longer exists in the dropdown. The original text is shown.";

    public string MissingValueTooltipFormat { get; set; } =
        "Saved value not found in dropdown list. Displayed text: \"{0}\"";

    public string MissingDropdownItemDescription { get; set; } = "Missing dropdown item";
    /// <summary>
    /// Its default text matches MissingValueTooltipFormat, but the two are separate properties and
    /// can be set independently.
    /// </summary>
    public string MissingDropdownItemToolTipFormat { get; set; } =
        "Saved value not found in dropdown list. Displayed text: \"{0}\"";

    public string DropdownsRootPropertyName { get; set; } = "Dropdowns";
    public string DropdownItemsPropertyName { get; set; } = "Items";
    public string DropdownIdPropertyName { get; set; } = "Id";
    public string DropdownLabelPropertyName { get; set; } = "Label";
    public string DropdownDescriptionPropertyName { get; set; } = "Description";
    public string DropdownFieldsPropertyName { get; set; } = "Fields";

    public string MatrixColorPrimaryField { get; set; } = "PrimaryColor";
    public string MatrixColorSecondaryField { get; set; } = "SecondaryColor";
    public string MatrixColorPatternField { get; set; } = "Pattern";
    public string MatrixColorToneField { get; set; } = "Tone";
    public string MatrixColorCommentField { get; set; } = "Comment";

    /// <summary>
    /// MatrixColorRightSeparator and MatrixColorMiddleSeparator share the default " - "; the left
    /// separator differs.
    /// </summary>
    public string MatrixColorLeftSeparator { get; set; } = " / ";
    public string MatrixColorRightSeparator { get; set; } = " - ";
    public string MatrixColorMiddleSeparator { get; set; } = " - ";
}
