/*
 * Stores the settings for the Matrix Description 1 control: where dropdown data is found, the
 * title, the text-mode checkbox, row layout, the missing-item warning icon, row labels, dropdown
 * keys, control size, combo style and the JSON property names used to read dropdowns. Each
 * property starts at a default from its initializer. CreateDefault builds an instance and passes
 * it through Normalize. Normalize puts back defaults for null strings and out-of-range numbers, so
 * an instance whose properties were later set to bad values can be repaired before use.
 */
using CalteMex.Collections;
using System.Windows.Forms;

namespace WinFormsMdiPrototype
{
    /// <summary>
    /// Every property has a public setter, so values can change after Normalize has run; call
    /// Normalize again after assigning new values.
    /// </summary>
    public sealed class MatrixDescription1ControlSettings
    {
        // ---------------------------------------------------------------------
        // External dropdown JSON
        //
        // The JSON is expected to have this structure:
        // {
        //   "Dropdowns": [
        //     {
        //       "Id": "FossilAssemblage",
        //       "Items": [
        //         {
        //           "Id": "none_guid",
        //           "Label": "none",
        //           "Description": "...",
        //           "Fields": {}
        //         }
        //       ]
        //     }
        //   ]
        // }
        // ---------------------------------------------------------------------
        public string DropdownJsonPath { get; set; } =
            CollectionDataPathProvider.DropdownFolder ?? string.Empty;

        // ---------------------------------------------------------------------
        // Title
        // ---------------------------------------------------------------------
        public int SectionTitleY { get; set; }
        public string SectionTitleText { get; set; } = "Matrix Description 1";
        public string SectionTitleName { get; set; } = "MatrixDescription1";
        public string SectionTitleFontFamily { get; set; } = "Segoe UI";
        public float SectionTitleFontSize { get; set; } = 20f;
        /// <summary>
        /// Normalize never checks this offset or SectionTitleY, so negative values such as the
        /// default -10 are kept as set.
        /// </summary>
        public int SectionTitleOffsetX { get; set; } = -10;

        // ---------------------------------------------------------------------
        // Checkbox
        // ---------------------------------------------------------------------
        public string FreeTextModeCheckboxName { get; set; } = "chk_FreeTextMode";
        public string FreeTextModeCheckboxText { get; set; } = "Text mode";
        /// <summary>
        /// Normalize leaves the checkbox position alone, so any X and Y values, zero or negative
        /// included, are kept.
        /// </summary>
        public int FreeTextModeCheckboxX { get; set; } = 390;
        public int FreeTextModeCheckboxY { get; set; } = 12;
        public string FreeTextModeCheckboxToolTip { get; set; } =
            "Switch between dropdown mode and free text mode.";

        // ---------------------------------------------------------------------
        // Layout
        // ---------------------------------------------------------------------
        public int ValueLeftOffsetFromLabel { get; set; } = 110;
        /// <summary>
        /// Normalize replaces a zero or negative StartY with 50 and a zero or negative RowHeight
        /// with 34.
        /// </summary>
        public int StartY { get; set; } = 50;
        public int RowHeight { get; set; } = 34;

        /// <summary>
        /// Normalize does not check either offset, so negative values such as -2 are allowed and
        /// kept.
        /// </summary>
        public int LabelComboOffsetY { get; set; } = 3;
        public int ValueControlOffsetY { get; set; } = -2;

        // ---------------------------------------------------------------------
        // Multiline label support
        // ---------------------------------------------------------------------
        public int MultilineExtraSpacing { get; set; } = 8;
        /// <summary>
        /// A zero or negative width or height is reset to 370 or 27. MultilineExtraSpacing above is
        /// reset only when negative, so a spacing of 0 is kept.
        /// </summary>
        public int ValueWidth { get; set; } = 370;
        public int ValueHeight { get; set; } = 27;
        /// <summary>
        /// A zero or negative NoteHeight is reset to 100.
        /// </summary>
        public int NoteHeight { get; set; } = 100;

        // ---------------------------------------------------------------------
        // Missing dropdown item warning icon
        // ---------------------------------------------------------------------
        public int WarningIconWidth { get; set; } = 18;
        /// <summary>
        /// Width and height must be positive, otherwise each is reset to 18. Spacing and the
        /// vertical offset below are reset only when negative, so 0 is a valid value for both.
        /// </summary>
        public int WarningIconHeight { get; set; } = 18;
        public int WarningIconSpacing { get; set; } = 6;
        public int WarningIconOffsetY { get; set; } = 4;
        /// <summary>
        /// Both tooltip formats below hold a single {0} placeholder that is filled with the text
        /// being shown or described.
        /// </summary>
        public string MissingDropdownItemDescription { get; set; } = "Missing dropdown item";
        public string MissingDropdownItemToolTipFormat { get; set; } =
            "Saved value not found in dropdown list. Displayed text: \"{0}\"";
        public string MissingGuidToolTipFormat { get; set; } =
            "{0}: the saved GUID no longer exists in the dropdown. The original text is shown.";

        // ---------------------------------------------------------------------
        // Labels
        // ---------------------------------------------------------------------
        public string FossilAssemblageLabel { get; set; } = "Fossil Assemblage";
        public string FossilDensityLabel { get; set; } = "Fossil Density";
        /// <summary>
        /// The embedded \r\n makes this label span two lines, unlike the other single-line labels.
        /// </summary>
        public string SpeciesCompositionLabel { get; set; } = "Monospecific\r\n  Multispecific";
        public string PlateSurfaceLabel { get; set; } = "Plate Surface";
        public string ReliefLabel { get; set; } = "Relief";
        public string OrnamentationLabel { get; set; } = "Ornamentation";
        public string NoteLabel { get; set; } = "Note";

        // ---------------------------------------------------------------------
        // Dropdown keys in the external JSON file
        // ---------------------------------------------------------------------
        public string FossilAssemblageDropdownKey { get; set; } = "FossilAssemblage";
        /// <summary>
        /// Each key has to match the Id of one dropdown entry under the root array of the JSON
        /// file.
        /// </summary>
        public string FossilDensityDropdownKey { get; set; } = "FossilDensity";
        public string SpeciesCompositionDropdownKey { get; set; } = "SpeciesComposition";
        public string PlateSurfaceDropdownKey { get; set; } = "PlateSurface";
        public string ReliefDropdownKey { get; set; } = "Relief";
        public string OrnamentationDropdownKey { get; set; } = "Ornamentation";

        // ---------------------------------------------------------------------
        // UserControl
        // ---------------------------------------------------------------------
        public string ControlName { get; set; } = "MatrixDescription1Control";
        public int ControlWidth { get; set; } = 545;
        /// <summary>
        /// A padding of 0 is kept; only a negative value is reset to 1.
        /// </summary>
        public int ControlBottomPadding { get; set; } = 1;

        // ---------------------------------------------------------------------
        // ComboBox
        // ---------------------------------------------------------------------
        public ComboBoxStyle ComboDropDownStyle { get; set; } = ComboBoxStyle.DropDownList;

        // ---------------------------------------------------------------------
        // JSON property names
        // ---------------------------------------------------------------------
        public string DropdownsRootPropertyName { get; set; } = "Dropdowns";
        /// <summary>
        /// These names must match the JSON property names exactly, or the Dropdowns, Items, Id,
        /// Label, Description and Fields entries shown in the layout above will not be found.
        /// </summary>
        public string DropdownItemsPropertyName { get; set; } = "Items";
        public string DropdownIdPropertyName { get; set; } = "Id";
        public string DropdownLabelPropertyName { get; set; } = "Label";
        public string DropdownDescriptionPropertyName { get; set; } = "Description";
        public string DropdownFieldsPropertyName { get; set; } = "Fields";

        /// <summary>
        /// On a fresh instance every initializer already passes Normalize's checks, so Normalize
        /// changes nothing here.
        /// </summary>
        public static MatrixDescription1ControlSettings CreateDefault()
        {
            MatrixDescription1ControlSettings settings = new MatrixDescription1ControlSettings();
            settings.Normalize();
            return settings;
        }

        /// <summary>
        /// Strings are reset only when null, so an empty string is kept. Sizes are reset when zero
        /// or negative, while spacings, the icon offset and padding are reset only when negative.
        /// SectionTitleY, SectionTitleOffsetX, the checkbox position, both vertical offsets and
        /// ComboDropDownStyle are not checked at all.
        /// </summary>
        public void Normalize()
        {
            // A null path becomes an empty string, not CollectionDataPathProvider.DropdownFolder,
            // which the initializer uses.
            if (DropdownJsonPath == null) DropdownJsonPath = string.Empty;

            if (SectionTitleText == null) SectionTitleText = "Matrix Description 1";
            if (SectionTitleName == null) SectionTitleName = "MatrixDescription1";
            if (SectionTitleFontFamily == null) SectionTitleFontFamily = "Segoe UI";
            // For example, a font size of 0 or -3 becomes 20, while 8.5 is kept.
            if (SectionTitleFontSize <= 0f) SectionTitleFontSize = 20f;

            if (FreeTextModeCheckboxName == null) FreeTextModeCheckboxName = "chk_FreeTextMode";
            if (FreeTextModeCheckboxText == null) FreeTextModeCheckboxText = "Text mode";
            if (FreeTextModeCheckboxToolTip == null)
                FreeTextModeCheckboxToolTip = "Switch between dropdown mode and free text mode.";

            if (ValueLeftOffsetFromLabel <= 0) ValueLeftOffsetFromLabel = 110;
            if (StartY <= 0) StartY = 50;
            if (RowHeight <= 0) RowHeight = 34;

            if (ValueWidth <= 0) ValueWidth = 370;
            if (ValueHeight <= 0) ValueHeight = 27;
            // Here a spacing of 0 passes; -1 becomes 8.
            if (MultilineExtraSpacing < 0) MultilineExtraSpacing = 8;
            if (NoteHeight <= 0) NoteHeight = 100;

            if (WarningIconWidth <= 0) WarningIconWidth = 18;
            if (WarningIconHeight <= 0) WarningIconHeight = 18;
            if (WarningIconSpacing < 0) WarningIconSpacing = 6;
            // An offset of 0 is kept; -2 becomes 4.
            if (WarningIconOffsetY < 0) WarningIconOffsetY = 4;
            if (MissingDropdownItemDescription == null)
                MissingDropdownItemDescription = "Missing dropdown item";
            if (MissingDropdownItemToolTipFormat == null)
                MissingDropdownItemToolTipFormat =
                    "Saved value not found in dropdown list. Displayed text: \"{0}\"";
            if (MissingGuidToolTipFormat == null)
                MissingGuidToolTipFormat =
                    "{0}: the saved GUID no longer exists in the dropdown. The original text is shown.";

            if (FossilAssemblageLabel == null) FossilAssemblageLabel = "Fossil Assemblage";
            if (FossilDensityLabel == null) FossilDensityLabel = "Fossil Density";
            // This fallback uses its own spacing around the line break, so a label reset here is
            // not the same string as the initializer's value.
            if (SpeciesCompositionLabel == null)
                SpeciesCompositionLabel = "Monospecific \r\n Multispecific";
            if (PlateSurfaceLabel == null) PlateSurfaceLabel = "Plate Surface";
            if (ReliefLabel == null) ReliefLabel = "Relief";
            if (OrnamentationLabel == null) OrnamentationLabel = "Ornamentation";
            if (NoteLabel == null) NoteLabel = "Note";

            if (FossilAssemblageDropdownKey == null) FossilAssemblageDropdownKey = "FossilAssemblage";
            if (FossilDensityDropdownKey == null) FossilDensityDropdownKey = "FossilDensity";
            if (SpeciesCompositionDropdownKey == null)
                SpeciesCompositionDropdownKey = "SpeciesComposition";
            if (PlateSurfaceDropdownKey == null) PlateSurfaceDropdownKey = "PlateSurface";
            if (ReliefDropdownKey == null) ReliefDropdownKey = "Relief";
            if (OrnamentationDropdownKey == null) OrnamentationDropdownKey = "Ornamentation";

            if (ControlName == null) ControlName = "MatrixDescription1Control";
            if (ControlWidth <= 0) ControlWidth = 545;
            // With 0 kept and -5 reset to 1, the bottom padding can never end up negative after
            // Normalize.
            if (ControlBottomPadding < 0) ControlBottomPadding = 1;

            // Only null names are replaced; an empty property name set by a caller stays empty.
            if (DropdownsRootPropertyName == null) DropdownsRootPropertyName = "Dropdowns";
            if (DropdownItemsPropertyName == null) DropdownItemsPropertyName = "Items";
            if (DropdownIdPropertyName == null) DropdownIdPropertyName = "Id";
            if (DropdownLabelPropertyName == null) DropdownLabelPropertyName = "Label";
            if (DropdownDescriptionPropertyName == null) DropdownDescriptionPropertyName = "Description";
            if (DropdownFieldsPropertyName == null) DropdownFieldsPropertyName = "Fields";
        }
    }
}
