/*
 * Holds the text, layout and dropdown-lookup settings for a taphonomy preservation editor, and
 * every property starts at a built-in default. CreateDefault builds an instance and runs Normalize
 * on it. Normalize can also be called after the values have been set elsewhere. It puts back
 * defaults for null strings and for numbers outside their allowed range.
 */
using CalteMex.Collections;
using CalteMex.Entities;
using CalteMex.UI;
using System;
using System.Text.Json;
using System.Windows.Forms;

namespace WinFormsMdiPrototype
{
    public sealed class TaphonomyPreservationControlSettings
    {
        /// <summary>
        /// Starts as the provider's dropdown folder, or as an empty string when that folder is
        /// null, so the path is never null on construction.
        /// </summary>
        public string DropdownJsonPath { get; set; } = CollectionDataPathProvider.DropdownFolder ?? string.Empty;

        /// <summary>
        /// Property names, as plain strings, that the dropdown JSON is expected to use; Normalize
        /// restores each one to the same default when it is null.
        /// </summary>
        public string DropdownsRootPropertyName { get; set; } = "Dropdowns";
        public string DropdownItemsPropertyName { get; set; } = "Items";
        public string DropdownIdPropertyName { get; set; } = "Id";
        public string DropdownLabelPropertyName { get; set; } = "Label";
        public string DropdownDescriptionPropertyName { get; set; } = "Description";
        public string DropdownFieldsPropertyName { get; set; } = "Fields";

        public string SectionTitleText { get; set; } = "Taphonomy Preservation";
        public string SectionTitleName { get; set; } = "TaphonomyPreservation";
        public string SectionTitleFontFamily { get; set; } = "Segoe UI";
        public float SectionTitleFontSize { get; set; } = 20f;
        /// <summary>
        /// Negative by default. Normalize never checks it, so a value of any sign is kept, as it is
        /// for SectionTitleY.
        /// </summary>
        public int SectionTitleOffsetX { get; set; } = -10;
        public int SectionTitleY { get; set; } = 0;

        public int ValueLeftOffsetFromLabel { get; set; } = 110;
        public int StartY { get; set; } = 50;
        public int RowHeight { get; set; } = 32;

        /// <summary>
        /// Neither this offset nor ValueControlOffsetY, which defaults to 0, is checked by
        /// Normalize, so negative offsets pass through unchanged.
        /// </summary>
        public int LabelComboOffsetY { get; set; } = 3;
        public int ValueControlOffsetY { get; set; }

        public int ValueWidth { get; set; } = 370;
        public int ValueHeight { get; set; } = 27;

        // Label properties
        public string FragmentationLabel { get; set; } = "Fragmentation";
        public string AbrasionLabel { get; set; } = "Abrasion";
        /// <summary>
        /// The embedded "\r\n" makes a WinForms label show the text on two lines.
        /// </summary>
        public string CompressionLabel { get; set; } = "Compression\r\n / Crushing";
        public string PreferentialOrientationLabel { get; set; } = "Preferential\r\n Orientation";
        public string Preservation3DLabel { get; set; } = "3D Preservation";
        public string Preservation2DLabel { get; set; } = "2D Preservation";
        public string AlterationLabel { get; set; } = "Alteration";

        // Dropdown / display-field key properties
        public string FragmentationDropdownKey { get; set; } = "Fragmentation";
        public string AbrasionDropdownKey { get; set; } = "Abrasion";
        public string CompressionDropdownKey { get; set; } = "Compression";
        public string PreferentialOrientationDropdownKey { get; set; } = "PreferentialOrientation";
        public string Preservation3DDropdownKey { get; set; } = "Preservation3D";
        public string Preservation2DDropdownKey { get; set; } = "Preservation2D";
        public string AlterationDropdownKey { get; set; } = "Alteration";

        public string ControlName { get; set; } = "TaphonomyPreservationControl";
        public int ControlWidth { get; set; } = 520;
        public int ControlBottomPadding { get; set; } = 1;
        /// <summary>
        /// With DropDownList, a WinForms combo box only lets the user pick an existing item and not
        /// type free text.
        /// </summary>
        public ComboBoxStyle ComboDropDownStyle { get; set; } = ComboBoxStyle.DropDownList;

        public int WarningIconWidth { get; set; } = 18;
        public int WarningIconHeight { get; set; } = 18;
        public int WarningIconSpacing { get; set; } = 6;
        public int WarningIconYOffset { get; set; } = 4;

        public string WarningToolTipText { get; set; } = "Saved value not found in current dropdown list.";

        public string MissingValuePrefix { get; set; } = "Displayed text:";
        public string MissingDropdownItemDescription { get; set; } = "Missing dropdown item";

        /// <summary>
        /// The constructor has already applied the defaults, so Normalize here mainly guarantees
        /// the same invariants as for an instance loaded or edited later.
        /// </summary>
        public static TaphonomyPreservationControlSettings CreateDefault()
        {
            var settings = new TaphonomyPreservationControlSettings();
            settings.Normalize();
            return settings;
        }

        /// <summary>
        /// Only replaces invalid values and leaves valid ones alone, so calling it twice has no
        /// further effect. The section title offsets, both vertical offsets and ComboDropDownStyle
        /// are not checked.
        /// </summary>
        public void Normalize()
        {
            // When null, the path becomes an empty string and not the provider folder used by the
            // initializer.
            DropdownJsonPath ??= string.Empty;
            DropdownsRootPropertyName ??= "Dropdowns";
            DropdownItemsPropertyName ??= "Items";
            DropdownIdPropertyName ??= "Id";
            DropdownLabelPropertyName ??= "Label";
            DropdownDescriptionPropertyName ??= "Description";
            DropdownFieldsPropertyName ??= "Fields";

            SectionTitleText ??= "Taphonomy Preservation";
            SectionTitleName ??= "TaphonomyPreservation";
            SectionTitleFontFamily ??= "Segoe UI";

            FragmentationLabel ??= "Fragmentation";
            AbrasionLabel ??= "Abrasion";
            CompressionLabel ??= "Compression / Crushing";
            PreferentialOrientationLabel ??= "Preferential Orientation";
            Preservation3DLabel ??= "3D Preservation";
            Preservation2DLabel ??= "2D Preservation";
            AlterationLabel ??= "Alteration";

            FragmentationDropdownKey ??= "Fragmentation";
            AbrasionDropdownKey ??= "Abrasion";
            CompressionDropdownKey ??= "Compression";
            PreferentialOrientationDropdownKey ??= "PreferentialOrientation";
            Preservation3DDropdownKey ??= "Preservation3D";
            Preservation2DDropdownKey ??= "Preservation2D";
            AlterationDropdownKey ??= "Alteration";

            ControlName ??= "TaphonomyPreservationControl";
            WarningToolTipText ??= "Saved value not found in current dropdown list.";
            MissingValuePrefix ??= "Displayed text:";
            MissingDropdownItemDescription ??= "Missing dropdown item";

            // Sizes and spacings that must be positive reset when they are zero or below. For
            // example, RowHeight 0 or -5 becomes 32, and ValueWidth -1 becomes 370.
            if (SectionTitleFontSize <= 0) SectionTitleFontSize = 20f;
            if (ValueLeftOffsetFromLabel <= 0) ValueLeftOffsetFromLabel = 110;
            if (StartY <= 0) StartY = 50;
            if (RowHeight <= 0) RowHeight = 32;
            if (ValueWidth <= 0) ValueWidth = 370;
            if (ValueHeight <= 0) ValueHeight = 27;
            if (ControlWidth <= 0) ControlWidth = 520;
            // This and the two warning-icon offsets below only reset when negative, so zero is
            // allowed. ControlBottomPadding 0 stays 0, while -3 becomes 1.
            if (ControlBottomPadding < 0) ControlBottomPadding = 1;
            if (WarningIconWidth <= 0) WarningIconWidth = 18;
            if (WarningIconHeight <= 0) WarningIconHeight = 18;
            if (WarningIconSpacing < 0) WarningIconSpacing = 6;
            if (WarningIconYOffset < 0) WarningIconYOffset = 4;
        }
    }
}
