/*
 * Holds the taphonomy control's settings in one mutable object: section-title text and font, row
 * layout numbers, field label texts, dropdown keys, JSON property names and warning-icon values.
 * Every string property and most numeric ones start with a default from their initializer.
 * Normalize restores those defaults for any string that is null and for any checked number outside
 * its allowed range. CreateDefault returns a new instance that has already been through Normalize.
 * Code that sets properties itself should call Normalize afterwards, so later readers can count on
 * non-null strings and usable sizes.
 */
namespace WinFormsMdiPrototype
{
    public sealed class TaphonomyControlSettings
    {
        /// <summary>
        /// Has no initializer and is not checked by Normalize, so it stays 0 unless a caller sets
        /// it.
        /// </summary>
        public int SectionTitleY { get; set; }
        /// <summary>
        /// These seven flags default to false and Normalize does not touch them, so each stays
        /// false until a caller sets it.
        /// </summary>
        public bool ShowFragmentation { get; set; }
        public bool ShowAbrasion { get; set; }
        public bool ShowCompression { get; set; }
        public bool ShowPreferentialOrientation { get; set; }
        public bool ShowPreservation3D { get; set; }
        public bool ShowPreservation2D { get; set; }
        public bool ShowAlteration { get; set; }

        /// <summary>
        /// On a new instance every initializer already passes the checks in Normalize, so the
        /// returned object holds exactly the initializer values.
        /// </summary>
        public static TaphonomyControlSettings CreateDefault()
        {
            var settings = new TaphonomyControlSettings();
            settings.Normalize();
            return settings;
        }

        /// <summary>
        /// Repairs the object in place, and a second call changes nothing because every value it
        /// writes passes its own check. Strings are replaced only when null, so an empty string is
        /// kept. Sizes must be above zero, while spacings, padding and the icon offset may be zero
        /// but not negative.
        /// </summary>
        public void Normalize()
        {
            // The initializer reads the dropdown folder from CollectionDataPathProvider, but a
            // null here becomes an empty string, not that folder path.
            DropdownJsonPath ??= string.Empty;
            DropdownsRootPropertyName ??= "Dropdowns";
            DropdownItemsPropertyName ??= "Items";
            DropdownIdPropertyName ??= "Id";
            DropdownLabelPropertyName ??= "Label";
            DropdownDescriptionPropertyName ??= "Description";
            DropdownFieldsPropertyName ??= "Fields";
            SectionTitleText ??= "Taphonomy Summary";
            SectionTitleName ??= "TaphonomySummary";
            SectionTitleFontFamily ??= "Segoe UI";
            SummaryLabel ??= "Summary";
            EvaluatorLabel ??= "Evaluator";
            TransportOriginLabel ??= "Transport Origin";
            OccurrencePositionLabel ??= "Occurrence Position";
            ArticulationLabel ??= "Articulation";
            FragmentationLabel ??= "Fragmentation";
            AbrasionLabel ??= "Abrasion";
            CompressionLabel ??= "Compression / Crushing";
            PreferentialOrientationLabel ??= "Preferential Orientation";
            Preservation3DLabel ??= "3D Preservation";
            Preservation2DLabel ??= "2D Preservation";
            AlterationLabel ??= "Alteration";
            EvaluatorDropdownKey ??= "TaphonomyEvaluator";
            TransportOriginDropdownKey ??= "TaphonomyTransportOrigin";
            OccurrencePositionDropdownKey ??= "TaphonomyOccurrencePosition";
            ArticulationDropdownKey ??= "Articulation";
            FragmentationDropdownKey ??= "Fragmentation";
            AbrasionDropdownKey ??= "Abrasion";
            CompressionDropdownKey ??= "Compression";
            PreferentialOrientationDropdownKey ??= "PreferentialOrientation";
            Preservation3DDropdownKey ??= "Preservation3D";
            Preservation2DDropdownKey ??= "Preservation2D";
            AlterationDropdownKey ??= "Alteration";
            ControlName ??= "TaphonomyControl";
            WarningToolTipText ??= "Saved value not found in current dropdown list.";
            MissingValuePrefix ??= "Displayed text:";
            MissingDropdownItemDescription ??= "Missing dropdown item";

            // Example: a value of 0 or -4 becomes 20, and 12.5 is kept.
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

            if (SummaryHeight <= 0)
                SummaryHeight = 120;

            // This check and the three spacing and offset checks below it use < 0, so 0 is kept
            // and -1 becomes 8. The size checks above use <= 0 and replace 0 as well.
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

        /// <summary>
        /// The default comes from CollectionDataPathProvider.DropdownFolder when the object is
        /// constructed, and falls back to an empty string when that is null.
        /// </summary>
        public string DropdownJsonPath { get; set; } = CalteMex.Collections.CollectionDataPathProvider.DropdownFolder ?? string.Empty;
        public string DropdownsRootPropertyName { get; set; } = "Dropdowns";
        public string DropdownItemsPropertyName { get; set; } = "Items";
        public string DropdownIdPropertyName { get; set; } = "Id";

        public string DropdownLabelPropertyName { get; set; } = "Label";

        public string DropdownDescriptionPropertyName { get; set; } = "Description";

        public string DropdownFieldsPropertyName { get; set; } = "Fields";

        public string SectionTitleText { get; set; } = "Taphonomy Summary";
        public string SectionTitleName { get; set; } = "TaphonomySummary";
        public string SectionTitleFontFamily { get; set; } = "Segoe UI";
        public float SectionTitleFontSize { get; set; } = 20f;
        /// <summary>
        /// SectionTitleOffsetX, LabelComboOffsetY and ValueControlOffsetY are not checked by
        /// Normalize, so negative values such as -10 and -2 pass through unchanged.
        /// </summary>
        public int SectionTitleOffsetX { get; set; } = -10;
        public int ValueLeftOffsetFromLabel { get; set; } = 110;
        public int StartY { get; set; } = 50;
        public int RowHeight { get; set; } = 32;
        public int LabelComboOffsetY { get; set; } = 3;
        public int ValueControlOffsetY { get; set; } = -2;
        public int ValueWidth { get; set; } = 370;
        public int ValueHeight { get; set; } = 27;
        public int SummaryHeight { get; set; } = 120;
        public int MultilineExtraSpacing { get; set; } = 8;


        public string SummaryLabel { get; set; } = "Summary";
        public string EvaluatorLabel { get; set; } = "Evaluator";
        public string TransportOriginLabel { get; set; } = "Transport Origin";
        public string OccurrencePositionLabel { get; set; } = "Occurrence Position";
        public string ArticulationLabel { get; set; } = "Articulation";
        public string FragmentationLabel { get; set; } = "Fragmentation";
        public string AbrasionLabel { get; set; } = "Abrasion";
        public string CompressionLabel { get; set; } = "Compression / Crushing";
        public string PreferentialOrientationLabel { get; set; } = "Preferential Orientation";
        public string Preservation3DLabel { get; set; } = "3D Preservation";
        public string Preservation2DLabel { get; set; } = "2D Preservation";
        public string AlterationLabel { get; set; } = "Alteration";

        public string EvaluatorDropdownKey { get; set; } = "TaphonomyEvaluator";
        public string TransportOriginDropdownKey { get; set; } = "TaphonomyTransportOrigin";
        public string OccurrencePositionDropdownKey { get; set; } = "TaphonomyOccurrencePosition";
        public string ArticulationDropdownKey { get; set; } = "Articulation";
        public string FragmentationDropdownKey { get; set; } = "Fragmentation";
        public string AbrasionDropdownKey { get; set; } = "Abrasion";
        public string CompressionDropdownKey { get; set; } = "Compression";
        public string PreferentialOrientationDropdownKey { get; set; } = "PreferentialOrientation";
        public string Preservation3DDropdownKey { get; set; } = "Preservation3D";
        public string Preservation2DDropdownKey { get; set; } = "Preservation2D";
        public string AlterationDropdownKey { get; set; } = "Alteration";

        public string ControlName { get; set; } = "TaphonomyControl";
        public int ControlWidth { get; set; } = 520;
        public int ControlBottomPadding { get; set; } = 1;
        /// <summary>
        /// Normalize does not check this value, so it stays DropdownList unless a caller sets it.
        /// </summary>
        public System.Windows.Forms.ComboBoxStyle ComboDropDownStyle { get; set; } = System.Windows.Forms.ComboBoxStyle.DropDownList;

        public int WarningIconWidth { get; set; } = 18;
        public int WarningIconHeight { get; set; } = 18;
        public int WarningIconSpacing { get; set; } = 6;
        /// <summary>
        /// Normalize keeps 0 here but resets a negative value to 4.
        /// </summary>
        public int WarningIconYOffset { get; set; } = 4;
        public string WarningToolTipText { get; set; } = "Saved value not found in current dropdown list.";
        public string MissingValuePrefix { get; set; } = "Displayed text:";
        public string MissingDropdownItemDescription { get; set; } = "Missing dropdown item";
    }
}
